using System.Windows.Media.Imaging;

namespace ViewIt3D.App.ViewModels;

// a photo of a scan, in the right-hand column
public sealed record ScanPhoto(BitmapSource Image, int Index);
