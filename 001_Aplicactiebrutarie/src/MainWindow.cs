using System;
using System.Windows;

namespace Aplicactie_brutarie
{
    public class MainWindow : Window
    {
        public MainWindow() => throw new NotImplementedException();
    }
}
