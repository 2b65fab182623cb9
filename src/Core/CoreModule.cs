using FennoTia.Effects;
using FennoTia.Rules;

namespace FennoTia.Core
{
    /// <summary>Initialises the Icewindheim core: configuration, stat effects, progression,
    /// commands, a self-test and the runner.</summary>
    public static class CoreModule
    {
        private static bool _initialised;

        public static void Init()
        {
            // The flag is set before any work, so a failure partway through is not retried on a
            // later call.
            if (_initialised) return;
            _initialised = true;
            // Configuration is bound before the registrations that read its entries.
            CoreConfig.Init();
            StatEffects.Register();

            DamagePipeline.OnCharacterDied += Progression.OnCharacterDied;
            Progression.RegisterCredit();
            Commands.Register();
            SelfTest.Register();
            CoreRunner.Create();
        }
    }
}
