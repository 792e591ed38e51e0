/*
 * What became of one HTTP request, as the driver acts on it.
 */
namespace SOLNOTEC.Support
{
    /// <summary>
    /// The outcome of a request.
    /// </summary>
    public enum HttpOutcome
    {
        /// <summary>A 2xx status.</summary>
        Ok,
        /// <summary>401 or 403: the credentials were refused.</summary>
        Refused,
        /// <summary>Any other status.</summary>
        Failed,
        /// <summary>No connection, or no answer in time.</summary>
        NoAnswer,
        /// <summary>408, 429, 502, 503 or 504: worth asking again later.</summary>
        Later
    }
}
