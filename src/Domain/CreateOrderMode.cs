/*
 * Order creation modes; BeforePayment makes the payment step skip checkout URL creation.
 */
namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Domain
{
    public enum CreateOrderMode
    {
        BeforePayment = 0,
        AfterPayment = 2
    }

}
