namespace Welririx.Billing
{
    public enum LineItemPendingStatus
    {
        Normal = 'N',
        Not_Pending = 'N',
        Non_Pending = ' ',
        Available = 'Y',
        Arranged = 'R',
        Bill = 'B',
        Collections = 'C',
        AddressLien = 'L',
        ParcelLien = 'P',
        Bankruptcy = 'K',
        PaymentArrangement = 'A',
        Variant = 'V',
        Dispute = 'D'
    }
}
