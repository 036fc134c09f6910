/*
 * Configures the character viewer connection on local port 8888, routing its status text through
 * the window's SetUnityText.
 */
using System.Net.Sockets;

namespace CharacterHub
{
    public class ViewerConnection : ClientConnection
    {
        public ViewerConnection()
        {
            ClientName = "Character Viewer";
            LocalPort = 8888;
        }

        protected override void SetClientText(string text)
        {
            MainWindow.SetUnityText(text);
        }
    }
}
