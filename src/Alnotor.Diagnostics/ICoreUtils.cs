/*
 * Host operations the script uses: scanning, memory printout, database folder.
 */
namespace Alnotor.Diagnostics
{
	public interface ICoreUtils
	{
		void PerformScan(string barcode);

	    void PrintMemory(string addInfo);

	    string GetDataBaseFolder();
	}
}
