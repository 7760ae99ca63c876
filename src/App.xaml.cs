using System.Windows;

namespace ZalbeVia.Config
{
    public partial class App : Application
    {
    }
}
