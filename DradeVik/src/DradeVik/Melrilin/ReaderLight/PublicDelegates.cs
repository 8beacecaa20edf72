/*
 * Callback signatures for card reading. One reports finished data together with a file name. The
 * other two report progress steps, either as plain text or as text with an id and arguments.
 */
namespace Dradevik.Melrilin.ReaderLight
{
    using System.IO;

    public delegate void DelegateNewCardDataReady(string filename, MemoryStream data);
    public delegate void DelegateTranslateUpdateCardReadProgress(int step, int textId, string text, object[] args);
    public delegate void DelegateUpdateCardReadProgress(int step, string text);

}
