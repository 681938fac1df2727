/*
 * A CheckBox subclass that adds no members or behavior of its own.
 */
using System.Windows.Controls;

namespace NortaTo
{
    public class CheckControl : CheckBox
    {
    }
}
