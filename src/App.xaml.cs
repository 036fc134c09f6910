using System.Windows;

namespace CharacterHub
{
    public partial class App : Application
    {
    }
}
