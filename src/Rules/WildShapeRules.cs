using System;

namespace FennoTia.Rules
{
    /// <summary>
    /// The pure rules of Wild Shape movement: water, gull flight (climb, ceiling, stamina, landing)
    /// and the Neck's swim speed. Nothing here touches the game.
    /// </summary>
    internal static class WildShapeRules
    {
        /// <summary>Seconds after take-off during which the gull keeps climbing and cannot land.</summary>
        internal const float TakeoffSeconds = 0.6f;

        /// <summary>A form ends in water unless it can swim.</summary>
        internal static bool EndsInWater(bool swimming, bool formCanSwim) => swimming && !formCanSwim;

        /// <summary>
        /// Vertical flight input: +1 climbs, -1 descends, 0 holds height. The take-off always
        /// climbs; pressing both up and down holds.
        /// </summary>
        internal static float Vertical(bool up, bool down, bool takingOff)
        {
            if (takingOff) return 1f;
            if (up == down) return 0f;
            return up ? 1f : -1f;
        }

        /// <summary>
        /// At or above the ceiling there is no more climbing. More than a metre above it (flying
        /// off a cliff or a roof) the gull sinks back towards it.
        /// </summary>
        internal static float LimitHeight(float v, float heightAboveGround, float max)
        {
            if (heightAboveGround < max) return v;
            return Math.Min(v, heightAboveGround > max + 1f ? -1f : 0f);
        }

        /// <summary>Stamina used this frame; running multiplies it.</summary>
        internal static float FlightDrain(float perSecond, float dt, bool running, float runMultiplier)
            => perSecond * dt * (running ? runMultiplier : 1f);

        /// <summary>
        /// Flight ends when stamina runs out, or when the gull is on the ground and not climbing,
        /// once the take-off is over.
        /// </summary>
        internal static bool FlightEnds(bool hasStamina, bool onGround, float vertical, float flightSeconds)
            => !hasStamina || (onGround && vertical <= 0f && flightSeconds >= TakeoffSeconds);

        /// <summary>Only the Neck swims faster; every other form keeps the base speed.</summary>
        internal static float SwimSpeed(float baseSwim, float multiplier, bool isNeck)
            => isNeck ? baseSwim * multiplier : baseSwim;
    }
}
