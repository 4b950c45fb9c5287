/*
 * Holds a display name next to an arbitrary object.
 */
namespace VELVARIA.ViewModels
{
    public class NameWithObjectVM
    {
        public string Name { get; set; }
        public object Obj { get; set; }

        public NameWithObjectVM()
        {

        }
    }
}
