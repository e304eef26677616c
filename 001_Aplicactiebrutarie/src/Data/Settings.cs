using System;
using System.Collections.Generic;

namespace Aplicactie_brutarie.Data
{
    public static class Settings
    {
        public static List<decimal> LoadTvaRates() => throw new NotImplementedException();
    }
}
