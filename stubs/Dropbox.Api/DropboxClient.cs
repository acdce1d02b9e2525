// Stand-in for the Dropbox.Api package and the Dropbox service: the account is the local
// folder named by the environment variable DROPBOX_ROOT; sign-in is not rebuilt.
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClient
    {
        public DropboxClient(string accessToken)
        {
        }

        public FileRoutes Files { get; } = new FileRoutes();
    }
}
