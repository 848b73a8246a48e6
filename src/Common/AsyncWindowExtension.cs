/*
 * Shows a form modally through Globals.ThisAddIn.Invoke and returns a task that completes with the
 * dialog result once that delegate has run; a null form throws at once.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace TelmeLix.Common
{
  public static class AsyncWindowExtension
  {
    public static Task<DialogResult?> ShowDialogAsync(this Form self)
    {
      if (self == null)
      {
        throw new ArgumentNullException(nameof(self));
      }

      var completion = new TaskCompletionSource<DialogResult?>();

      Globals.ThisAddIn.Invoke(new Action(() => completion.SetResult(self.ShowDialog())));
      return completion.Task;
    }
  }
}
