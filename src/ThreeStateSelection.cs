namespace IMP.PhosphoRS2Node
{
    /// <summary>
    /// Values of the "Consider neutral loss peaks for CID and HCD" parameter; the chosen name is
    /// handed to the scorer as it is.
    /// </summary>
    public enum ThreeStateSelection
    {
        Automatic,
        True,
        False
    }
}
