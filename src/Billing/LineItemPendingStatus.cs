namespace Welririx.Billing
{
    /// <summary>
    /// The pending state of a line item (LINEITEM.PENDTYPE); each value is the character code the column holds.
    /// </summary>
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
