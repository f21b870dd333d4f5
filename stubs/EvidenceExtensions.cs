// Stand-in for Evidence.GetHostEvidence<T>(), which Mono's mscorlib lacks; compiled into the library so that CallerVerification binds to it.
using System.Security.Policy;

namespace TELRAVIK.VLM.LoggingEngine
{
    internal static class EvidenceExtensions
    {
        public static T GetHostEvidence<T>(this Evidence evidence) where T : class
        {
            var hostEvidence = evidence.GetHostEnumerator();
            while (hostEvidence.MoveNext())
            {
                if (hostEvidence.Current is T found)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
