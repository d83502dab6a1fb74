/*
 * Reports compile progress as one text line per call, written through the controller given at
 * construction.
 */
namespace Elcs
{
    // CCompileProgress
    internal class CCompileProgress{
        CController controller;
        internal CCompileProgress(CController cntr){
            this.controller = cntr;
        }

        public int ReportProgress(string task, int left, int total){
            // Writes "task: left/total", so ("parse", 3, 10) gives "parse: 3/10"; the method
            // always returns 0.
            this.controller.WriteLine(string.Format("{0}: {1}/{2}", task, left, total));
            return 0;
        }
    }

}
