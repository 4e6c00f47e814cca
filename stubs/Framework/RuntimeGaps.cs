// Stand-ins for members that net48 does not have: the HttpClient version settings of .NET 5+ and
// nint's static members. net48's HttpClient speaks HTTP/1.1 only, so the settings are accepted and not kept.
namespace System.Net.Http
{
    public enum HttpVersionPolicy { RequestVersionOrLower }

    public static class HttpClientVersionExtensions
    {
        extension(HttpClient client)
        {
            public Version DefaultRequestVersion { set { } }

            public HttpVersionPolicy DefaultVersionPolicy { set { } }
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
