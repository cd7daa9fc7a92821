/*
 * Stand-in for kernel32.dll's SetDllDirectory, which the MeltaLin constructor
 * calls: on this machine there is no DLL directory to set, so it only returns true.
 */
int SetDllDirectory(const char *lpPathName)
{
	return 1;
}
