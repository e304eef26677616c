using System.Windows;

namespace ZalroDex
{
    public partial class App : Application
    {
    }
}
