using System;
using System.Diagnostics;

namespace ZANG_AssemblyLoader
{
    public static class DiagLogger
    {
        public static void Log(String Message)
        {
#if DEBUG
            Message = String.Format("{0} {1}", DateTime.Now.ToShortTimeString(), Message);
            Debug.WriteLine(Message);
#endif
        }

        public static void Log(String FormatString, Object[] Params)
        {
#if DEBUG
            String Message = String.Format(FormatString, Params);
            Log(Message);
#endif
        }
    }
}
