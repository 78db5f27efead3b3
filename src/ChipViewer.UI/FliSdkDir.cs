/// <summary>
/// Supplies the native library's file name as the compile-time constant that DllImport requires.
/// </summary>
internal class FliSdkDir
{
	public const string DIR = "FliSdk.dll";
}
