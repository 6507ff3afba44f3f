using System.ComponentModel.DataAnnotations;



namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Filter model is used still display the currect filters for a parameter
    /// </summary>
    public class FiltersModel
    {
        /// <summary>
        /// Parameter value that will be changed for back-end calculation
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Parameter Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Filter options
        /// <para> 0:  Less Than </para>
        /// <para> 1:  Less than And Equals To</para>
        /// <para> 2:  Greater Than</para>
        /// <para> 3:  Greater Than And Equals To</para>
        /// <para> 4:  Not Equals To</para>
        /// <para> 5:  Equals To</para>
        /// <para> 6:  Between</para>
        /// <para> 7:  Between And Equal To</para>
        /// <para> 8:  Not Between</para>
        /// <para> 9:  Not Between And Equal To  </para>
        /// <para> 10: N'' </para>
        /// <para> 11: "$Include: airbc"</para>
        /// <para> 12: "$Include: braf_embed"</para>
        /// <para> 13: "$Include: arrhythmias" </para>
        /// <para> 14: "$Include: pvc" </para>
        /// <para> 15: '' </para>
        /// <para> 16: "!Attr.exists"</para>
        /// <para> 17: "Group: Include/"</para>
        /// </summary>
        public int Option { get; set; }
    }
}
