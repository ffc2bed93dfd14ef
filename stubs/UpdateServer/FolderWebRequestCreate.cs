// Stand-in for the update server https://osupdates.example/ (manifests and downloads): serves the
// files of the folder named by the environment variable ST1_UPDATE_SERVER, the URL's path below
// the host giving the file's path below the folder. A missing file fails as the server's 404 does.
// Registered for the prefix through <system.net><webRequestModules> or WebRequest.RegisterPrefix.
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    public class FolderWebRequestCreate : IWebRequestCreate
    {
        public WebRequest Create(Uri uri)
        {
            return new FolderWebRequest(uri);
        }
    }

    internal class FolderWebRequest : WebRequest
    {
        private readonly Uri _uri;

        internal FolderWebRequest(Uri uri)
        {
            _uri = uri;
        }

        public override WebResponse GetResponse()
        {
            string folder = Environment.GetEnvironmentVariable("ST1_UPDATE_SERVER") ?? "";
            string path = Path.Combine(folder, Uri.UnescapeDataString(_uri.AbsolutePath).TrimStart('/'));
            if (!File.Exists(path))
                throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);
            return new FolderWebResponse(File.ReadAllBytes(path));
        }
    }

    internal class FolderWebResponse : WebResponse
    {
        private readonly byte[] _data;

        internal FolderWebResponse(byte[] data)
        {
            _data = data;
        }

        public override Stream GetResponseStream()
        {
            return new MemoryStream(_data, false);
        }
    }
}
