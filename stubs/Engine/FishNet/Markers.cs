// Stand-in for FishNet's small types: the broadcast interface, and one marker each for the
// namespaces src/ only imports (so those imports resolve).
namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.CodeGenerating
{
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class NotSerializerAttribute : System.Attribute { }
}

namespace FishNet.Serializing.Helping
{
    [System.AttributeUsage(System.AttributeTargets.All)]
    public sealed class CodegenExcludeAttribute : System.Attribute { }
}

namespace FishNet.Object.Synchronizing
{
    public enum WritePermission : byte { ServerOnly, ClientUnsynchronized }
}
