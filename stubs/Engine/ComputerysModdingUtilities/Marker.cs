// Stand-in for ComputerysModdingUtilities: src/ only imports the namespace, so it holds one marker type.
namespace ComputerysModdingUtilities
{
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public sealed class ModInfoAttribute : System.Attribute { }
}
