// Stand-in for Jotunn's Jotunn.Extensions namespace: its extension methods come with the managers that need them;
// this holder keeps the namespace present for the plugin's usings until then.
namespace Jotunn.Extensions
{
    public static class ExtensionsNamespace
    {
    }
}
