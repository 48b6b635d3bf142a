// Stand-in for the MarkdownSharp library, which no package registry here serves: the one class
// and member that SGSCore calls, handing the work on to the Markdown package (HeyRed.MarkdownSharp).
namespace MarkdownSharp
{
    public class Markdown
    {
        public string Transform(string text)
        {
            return new HeyRed.MarkdownSharp.Markdown().Transform(text);
        }
    }
}
