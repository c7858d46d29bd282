namespace Flex.ViewModels
{
    /// <summary>
    /// TempImagePath and OriginalFileName start as null! and must be set by the caller.
    /// </summary>
    public class LogoCropViewModel
    {
        public string TempImagePath { get; set; } = null!;
        public string OriginalFileName { get; set; } = null!;

        // Crop parameters (pixels relative to original image)
        public int CropX { get; set; }
        public int CropY { get; set; }
        public int CropWidth { get; set; }
        public int CropHeight { get; set; }

        // Original image dimensions for JS aspect ratio calculations
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
    }
}
