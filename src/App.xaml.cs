using System.Windows;

namespace StarCitizenOverlay
{
    public partial class App : Application
    {
    }
}
