using System.Windows;

namespace NoNameConf
{
    public partial class App : Application
    {
    }
}
