// Replacement for Microsoft.Xrm.Client (not served by any package registry): only the members
// that Solution.Cmd.Helper calls.
namespace Microsoft.Xrm.Client
{
    using System;
    using System.Net;

    /// <summary>
    /// The organization a connection string names: 'Url=...; Domain=...; Username=...; Password=...'.
    /// </summary>
    public class CrmConnection
    {
        public Uri ServiceUri { get; private set; }

        public NetworkCredential ClientCredentials { get; private set; }

        /// <summary>
        /// How long one request may take before it is abandoned.
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        public static CrmConnection Parse(string connectionString)
        {
            CrmConnection connection = new CrmConnection() { ClientCredentials = new NetworkCredential() };

            foreach (string pair in (connectionString ?? string.Empty).Split(';'))
            {
                int separator = pair.IndexOf('=');

                if (separator < 0)
                {
                    continue;
                }

                string value = pair.Substring(separator + 1).Trim();

                switch (pair.Substring(0, separator).Trim().ToLowerInvariant())
                {
                    case "url":
                        connection.ServiceUri = new Uri(value);
                        break;

                    case "domain":
                        connection.ClientCredentials.Domain = value;
                        break;

                    case "username":
                        connection.ClientCredentials.UserName = value;
                        break;

                    case "password":
                        connection.ClientCredentials.Password = value;
                        break;
                }
            }

            if (connection.ServiceUri == null)
            {
                throw new ArgumentException("The connection string has no Url: expected 'Url=...; Domain=...; Username=...; Password=...'.", "connectionString");
            }

            return connection;
        }
    }
}
