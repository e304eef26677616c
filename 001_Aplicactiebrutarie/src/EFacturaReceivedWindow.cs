using System;
using System.Windows;

namespace Aplicactie_brutarie
{
    public class EFacturaReceivedWindow : Window
    {
        public EFacturaReceivedWindow() => throw new NotImplementedException();
    }
}
