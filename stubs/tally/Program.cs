// Stand-in for Tally's program file (tally.exe), the host program that loads the add-ons.
// It does nothing; it carries only the file version that the installer reads.
namespace Tally
{
    static class Program
    {
        static void Main()
        {
        }
    }
}
