/*
 * Lists the actions that can be assigned to a computer, with NoAction as the zero value.
 */
namespace DALRITRO.Server.WindowsService
{
	public enum ComputerActionEnum
	{
		NoAction=0,
		ScanComputer=1,
		ScanAndTest=2,
		NoScanAndTest=3,
		InstallTest=4,
		Install=5,
		Uninstall=6
	}
}
