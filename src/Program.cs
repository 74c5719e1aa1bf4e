/*
 * Runs the compatibility gate once and turns its verdict into the exit code, 0 when passed and 1
 * otherwise.
 */
using System;

namespace Compatibility
{
    static class Program
    {
        [STAThread]
        static int Main ()
        {
            VouchSafe vouchSafe = new VouchSafe();
            if (vouchSafe.compatibility())
            {
                return 0;
            }
            return 1;
        }
    }
}
