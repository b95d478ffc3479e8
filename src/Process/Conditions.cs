namespace BLL.Process
{
    /// <summary>
    /// One join condition of a relation between two data sources: LeftFormula operand RightFormula.
    /// </summary>
    public class Conditions
    {
        public string LeftFormula { get; set; }
        public string RightFormula { get; set; }
        public string operand { get; set; }
    }
}
