using System;

namespace QuaraLin.Example {
    /// <summary>
    /// Usage: WMI_REPOSITORY=stubs/wmi-repository.json dotnet run --project 002_QuaraLin/example --
    /// "&lt;WQL&gt;" &lt;save file&gt; [&lt;server&gt; &lt;user&gt; &lt;password&gt; &lt;domain&gt;]
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            string wql = args[0];
            string saveFile = args[1];
            WmiQueryObject wmi = args.Length > 5
                ? new WmiQueryObject(args[5], args[2], args[3], args[4])
                : new WmiQueryObject();

            Console.WriteLine(wmi.RunQuery(wql));
            Console.WriteLine(wmi.Run(saveFile, wql, 0, 0));
        }
    }
}
