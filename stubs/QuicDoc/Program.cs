// Stand-in for the installed program that the patcher patches: it does nothing and is there
// only for its file version.
class Program
{
	static void Main() { }
}
