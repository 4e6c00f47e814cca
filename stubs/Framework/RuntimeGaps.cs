// Stand-ins for members that net48 does not have: the HttpClient version settings of .NET 5+ and
// nint's static members. net48's HttpClient speaks HTTP/1.1 only, so the settings are kept, not acted on.
using System.Runtime.CompilerServices;

namespace System.Net.Http
{
    public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }

    public static class HttpClientVersionExtensions
    {
        private static readonly ConditionalWeakTable<HttpClient, Tuple<Version, HttpVersionPolicy>> Settings = new();

        extension(HttpClient client)
        {
            public Version DefaultRequestVersion
            {
                get => Settings.TryGetValue(client, out var s) ? s.Item1 : HttpVersion.Version11;
                set { var policy = client.DefaultVersionPolicy; Settings.Remove(client); Settings.Add(client, Tuple.Create(value, policy)); }
            }

            public HttpVersionPolicy DefaultVersionPolicy
            {
                get => Settings.TryGetValue(client, out var s) ? s.Item2 : HttpVersionPolicy.RequestVersionOrLower;
                set { var version = client.DefaultRequestVersion; Settings.Remove(client); Settings.Add(client, Tuple.Create(version, value)); }
            }
        }
    }
}

namespace System
{
    public static class NativeIntExtensions
    {
        extension(nint)
        {
            public static nint Zero => 0;
            public static nint Add(nint pointer, int offset) => pointer + offset;
        }
    }
}
