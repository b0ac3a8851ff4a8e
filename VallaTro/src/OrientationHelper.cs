using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace VallaTro
{
    /// <summary>
    /// Utility helper to detect an image's orientation and select a matching template.
    /// </summary>
    public static class OrientationHelper
    {
        public enum ImageOrientation
        {
            Landscape,
            Portrait,
            Square
        }

        /// <summary>
        /// Detects image orientation by reading EXIF orientation with a fallback to dimensions.
        /// </summary>
        public static ImageOrientation GetPhotoOrientation(string imagePath)
        {
            // FileShare.ReadWrite lets the photo be read while another handle still has it open
            // for writing.
            using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Image data is not validated up front; only the size and property items are read
            // here.
            using var img = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
            
            int width = img.Width;
            int height = img.Height;

            // Read EXIF orientation tag (0x0112 / 274)
            if (System.Array.IndexOf(img.PropertyIdList, 0x0112) > -1)
            {
                var orientationProp = img.GetPropertyItem(0x0112);
                // Value is a byte array; orientation tag is 1-8
                int orientation = orientationProp.Value[0];

                // Orientations 5, 6, 7, 8 indicate 90-degree rotations
                if (orientation >= 5 && orientation <= 8)
                {
                    // Tags 5 to 8 mean the stored pixels are turned a quarter turn. A stored
                    // 4000×3000 frame with tag 6 is counted as 3000 wide and 4000 tall, which
                    // gives Portrait.
                    width = img.Height;
                    height = img.Width;
                }
            }

            if (width > height) return ImageOrientation.Landscape;
            if (height > width) return ImageOrientation.Portrait;
            // Equal sides, after any swap, give Square.
            return ImageOrientation.Square;
        }

        /// <summary>
        /// Selects the first template that matches the detected orientation of capturedPhotoPath.
        /// </summary>
        public static MainWindow.PrintTemplate? GetMatchingTemplate(string capturedPhotoPath, List<MainWindow.PrintTemplate> availableTemplates)
        {
            // A null or empty list returns before the photo file is opened.
            if (availableTemplates == null || availableTemplates.Count == 0) return null;

            var photoOrientation = GetPhotoOrientation(capturedPhotoPath);

            foreach (var template in availableTemplates)
            {
                // Always overwritten by one of the two branches below.
                var templateOrientation = ImageOrientation.Landscape;
                
                // Template orientation is determined by the photo slot layer if present, 
                // otherwise falls back to canvas dimensions.
                var photoSlot = template.Layers.FirstOrDefault(l => l.LayerType == "PhotoSlot");
                // Only the first layer whose LayerType is exactly "PhotoSlot" is used. The
                // comparison is case-sensitive.
                if (photoSlot != null)
                {
                    templateOrientation = photoSlot.Width > photoSlot.Height ? ImageOrientation.Landscape
                        : photoSlot.Height > photoSlot.Width ? ImageOrientation.Portrait : ImageOrientation.Square;
                }
                else
                {
                    // The default 1800×1200 canvas counts as Landscape.
                    templateOrientation = template.CanvasWidth > template.CanvasHeight ? ImageOrientation.Landscape
                        : template.CanvasHeight > template.CanvasWidth ? ImageOrientation.Portrait : ImageOrientation.Square;
                }

                if (templateOrientation == photoOrientation)
                {
                    // List order decides: the first template with the same orientation wins, even
                    // if later ones also match.
                    return template;
                }
            }

            // If no orientation match is found, fall back to the first template
            return availableTemplates.FirstOrDefault();
        }
    }
}
