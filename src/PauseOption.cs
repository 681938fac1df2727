/*
 * One pause choice: its length in minutes and its displayed label.
 */
namespace NortaTo
{
    public class PauseOption
    {
        public int minutes;
        public string title;
    }
}
