/*
 * Configures the movie player connection on local port 8889, routing its status text to the
 * window's movie player label.
 */
using System.Net.Sockets;

namespace CharacterHub
{
    public class MoviePlayerConnection : ClientConnection
    {
        public MoviePlayerConnection()
        {
            ClientName = "MoviePlayer";
            LocalPort = 8889;
        }

        protected override void SetClientText(string text)
        {
            MainWindow.SetMoviePlayerText(text);
        }
    }
}
