/*
 * Whether an entity is Local, with value 0, or Remote, with value 1.
 */
namespace Sollevia {
    public enum EntityNetworkType {
        Local,
        Remote,
    };
}
