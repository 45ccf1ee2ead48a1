/*
 * Transaction modes for the plugin; AuthorizeAndCapture is the sole member.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Domain
{
    public enum TransactMode
    {
        AuthorizeAndCapture = 2
    }

}
