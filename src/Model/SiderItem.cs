/*
 * Plain mutable holder for three strings: Name, Label and Image.
 */
namespace Selveza.Model
{
    internal class SiderItem
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string Image { get; set; }
    }
}
