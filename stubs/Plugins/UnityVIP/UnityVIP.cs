// Stand-in for the UnityVIP vision plugin: the program only imports its namespace (`using UnityVIP;`) and calls nothing of it,
// so this placeholder type exists only to make the namespace exist.
namespace UnityVIP
{
    internal static class NamespacePlaceholder { }
}
