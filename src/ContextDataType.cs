/*
 * Lists the two kinds of context data: a QR code or a code.
 */
namespace Resto.Front.Api.SyveTor
{
    public enum ContextDataType
    {
        qr,
        code
    }
}
