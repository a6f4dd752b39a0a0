namespace Evleren.Ardent.Data
{
    /// <summary>
    /// The four play states of a stage; the values index GMUIManager.AVRRButtons and gmPanels and travel as int.
    /// </summary>
    public enum VisState
    {
        e_NONE = -1,
        e_Approach = 0,
        e_View = 1,
        e_Reveal = 2,
        e_Resolve = 3
    }
}
