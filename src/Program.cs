/*
 * Starts the configurator, running its main window on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Konfigurator());
        }
    }
}
