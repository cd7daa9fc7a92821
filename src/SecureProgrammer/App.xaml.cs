namespace SecureProgrammer
{
	public partial class App : System.Windows.Application
	{		
	}
}
