using System.Windows;

namespace RTX64Console
{
    public partial class App : Application
    {

    }
}
