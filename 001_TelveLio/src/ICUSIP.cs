namespace TelveLio
{
    /// <summary>
    /// An item of CUSIPSelector: its CUSIP code and its description.
    /// </summary>
    public interface ICUSIP
    {
        string CUSIP { get; }
        string FENDELIN_Desc { get; }
    }
}
