// Stand-in for the AwaitExtensions script library: three game files import its namespace and call
// none of its members, so the namespace is all it holds.
namespace AwaitExtensions {
    static class Namespace { }
}
