/*
 * A plain customer record with a string ID and a name that data annotations mark as required.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ZenveRia.Core.Data
{
    public class Customer
    {
        [DisplayName("Customer ID")]
        public string Id { get; set; }

        [Required]
        [DisplayName("Customer Name")]
        public string CustomerName { get; set; }
    }
}
