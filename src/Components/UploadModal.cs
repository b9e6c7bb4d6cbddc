/*
 * Builds the upload modal once, in the constructor. The upload button stays disabled until the
 * file selector reports a file. Clicking it posts that file as a form blob to files/upload. On
 * success, a checkmark row is appended to a list inside the modal and a toast is shown. On
 * failure, an error toast is shown and the list is left as it was. The list survives between calls
 * to Show, because the modal is built only once.
 */
using System;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Tesserae.UI;

namespace Mosaik.Components
{
    /// <summary>
    /// A modal that uploads files into the workspace, one at a time. Each uploaded file is listed
    /// in the modal, which stays open for the next one.
    /// </summary>
    public class UploadModal
    {
        readonly Modal _modal;
        readonly FileSelector _fileSelector;
        readonly Button _btnUpload;
        readonly Stack _uploaded;

        public UploadModal()
        {
            _uploaded = VStack().WS();
            // The lambda reads _btnUpload, which is assigned by the next statement. The lambda
            // only runs when a file is picked, which is after the constructor has finished.
            // Clearing the selection disables the button again.
            _fileSelector = FileSelector().OnFileSelected((fs, file) => _btnUpload.Disabled(file == null));
            _btnUpload = Button(T.t("Upload")).Primary().SetIcon(UIcons.Upload).Disabled()
                .OnClickSpinWhile(UploadAsync);

            _modal = Modal(TextBlock(T.t("Upload files")).SemiBold())
                .Content(VStack().WS().Children(
                    TextBlock(T.t("Files uploaded here are added to the workspace and processed by the file indexing settings.")).Secondary().PB(16),
                    Label(T.t("File")).Inline().AutoWidth().SetContent(_fileSelector),
                    _uploaded.PT(16)))
                .ShowCloseButton()
                .LightDismiss()
                .MinWidth(500.px());
            _modal.SetFooter(_btnUpload);
        }

        async Task UploadAsync()
        {
            var file = _fileSelector.SelectedFile;
            // Leaving early here keeps a click without a selected file from sending a request.
            if (file == null)
                return;

            try
            {
                await REQ.New("files", "upload").WithBlob(file, "file").PostAsync();
            }
            catch (Exception e)
            {
                Toast().Error(T.t($"Failed to upload {file.name}"), e.Message);
                // Returning here keeps a failed file out of the uploaded list and stops the
                // success toast from showing.
                return;
            }

            _uploaded.Add(HStack().AlignItemsCenter().Children(
                Icon(UIcons.CheckCircle).PR(8),
                TextBlock(T.t($"Uploaded {file.name}"))));
            Toast().Success(T.t($"File {file.name} uploaded"));
        }

        public void Show() => _modal.Show();
    }
}
