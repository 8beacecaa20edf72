/*
 * Declares two event-handler delegates that share one signature: a sender and ScardEventArgs.
 */
namespace DradeVik.Melrilin.Scard
{
    public delegate void ScardEventHandler(object sender, ScardEventArgs e);
    public delegate void ScardNewCardEventHandler(object sender, ScardEventArgs e);
}
