// Stand-in for UnityEngine's Font: a named font asset that texts refer to. Nothing is drawn.
namespace UnityEngine
{
    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }
}
