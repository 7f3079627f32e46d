using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;

#if MACCATALYST
using Foundation;
using UIKit;
using QuickLook;
#endif

namespace RC600_Editor.Services
{
    public class SaveService
    {
        public void SaveAndView(string filename, string contentType, MemoryStream stream)
        {
            var exportFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var filePath = Path.Combine(exportFolder, filename);
            stream.Position = 0;
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite))
            {
                stream.CopyTo(fileStream);
                fileStream.Flush();
                fileStream.Dispose();

#if MACCATALYST
                UIViewController controller = UIApplication.SharedApplication.KeyWindow.RootViewController;

                while (controller.PresentedViewController != null)
                {
                    controller = controller.PresentedViewController;
                }

                UIView view = controller.View;
                QLPreviewController qlPreview;
                qlPreview = new QLPreviewController();
                QLPreviewItem item = new QLPreviewItemBundle(filename, filePath);
                qlPreview.DataSource = new PreviewControllerDS(item);
                controller.PresentViewController(qlPreview, true, null);
#else
                Launcher.Default.OpenAsync(new OpenFileRequest(filename, new ReadOnlyFile(filePath, contentType)));
#endif
            }
        }
    }
}
