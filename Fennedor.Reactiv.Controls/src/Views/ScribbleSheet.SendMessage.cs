using System;
using System.Threading.Tasks;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views;

public partial class ScribbleSheet
{
    /// <summary>
    /// Opens the page at mediaUri in this sheet as a web item, with the message (document, zoom,
    /// scroll position, width) in its address.
    /// </summary>
    public Task SendMessage(FlowDocumentMessage message, Uri mediaUri)
    {
        ViewModel.Items.Add(new WebViewModel { Address = message.ToUri(mediaUri).AbsoluteUri, Name = message.FileName });
        return Task.CompletedTask;
    }
}
