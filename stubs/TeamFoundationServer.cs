// Stand-in for the TFS client library's TeamFoundationServer: instead of a connection to a Team
// Foundation Server it names the server's state file, <host>.xml in the folder TFS_STUB_SERVERS.
using System;
using System.IO;
using System.Net;

namespace Microsoft.TeamFoundation.Client
{
    public class TeamFoundationServer : IDisposable
    {
        private readonly string _userName;

        public TeamFoundationServer(string url, ICredentials credentials)
        {
            DataFile = Path.Combine(Environment.GetEnvironmentVariable("TFS_STUB_SERVERS") ?? "", new Uri(url).Host + ".xml");
            if (!File.Exists(DataFile))
                throw new WebException("Unable to connect to the Team Foundation Server " + url + ".", WebExceptionStatus.ConnectFailure);

            // Sign-in is not checked: the user is the one the credentials name, else the logged-in user.
            NetworkCredential networkCredential = credentials as NetworkCredential;
            _userName = (networkCredential != null && !string.IsNullOrEmpty(networkCredential.UserName)) ? networkCredential.UserName : Environment.UserName;
        }

        internal string DataFile { get; private set; }

        public string AuthenticatedUserDisplayName
        {
            get { return _userName; }
        }

        public void Dispose()
        {
        }
    }
}
