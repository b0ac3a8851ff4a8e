/*
 * Plain data classes nested in MainWindow describe a print template: a canvas size plus layers
 * placed and sized in the same canvas units.
 */
using System.Collections.Generic;

namespace VallaTro
{
    public partial class MainWindow
    {
    public class PrintTemplate
    {
        public string Name { get; set; } = "New Template";
        public double CanvasWidth { get; set; } = 1800;
        public double CanvasHeight { get; set; } = 1200;
        public List<TemplateLayer> Layers { get; set; } = new List<TemplateLayer>();
    }

    public class TemplateLayer
    {
        /// <summary>
        /// The preview and selection code act only on "ImageLayer" and "PhotoSlot"; layers with any
        /// other value draw nothing there.
        /// </summary>
        public string LayerType { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string ImagePath { get; set; }
        public double Rotation { get; set; }
        public string DisplayName { get; set; }
    }
    }
}
