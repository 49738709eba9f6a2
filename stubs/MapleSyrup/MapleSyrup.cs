// Stand-in for the assembly behind `extern alias ap`: it decodes nothing and hands back the
// number it is given as text, so the code that calls it can run.
namespace SOLNOTEC
{
    public static class MapleSyrup
    {
        public static string _(int id) => id.ToString();
    }
}
