/*
 * Joins the non-empty fragments with exactly one slash at each seam, so "api/" and "/v1" give
 * "api/v1"; with nothing left to join, Aggregate throws.
 */
using System.Linq;

namespace SharedWebTransport
{
    public static class ApiUriBuilder
    {
        public static string Build(params object[] fragments)
            => fragments.Where(f => !string.IsNullOrEmpty(f?.ToString()))
                .Select(f => f.ToString())
                .Aggregate((current, segment) => current.TrimEnd('/') + "/" + segment.TrimStart('/'));
    }
}
