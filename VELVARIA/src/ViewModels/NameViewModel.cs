/*
 * Holds a display name and returns it from ToString, so list controls show it as text.
 */
namespace VELVARIA.ViewModels
{
    public class NameViewModel
    {
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
