/*
 * Model for a user's details page, holding the name, email, id, customer, chambers, export
 * requests and a password-reset flag. Nested types copy only the needed fields from the data-layer
 * customer, chamber, status and export request objects. Their constructors fill in empty values
 * when the source is null. Each export request looks up its chamber in the data store so the page
 * can show a serial number.
 */
using System.Collections.Generic;
using Nancy;
using ZenveRia.Core.Web.Modules.Shared;
using ZenveRia.Core.Data;

namespace ZenveRia.Core.Web.Modules.User
{
    public class DetailsViewModel : LayoutViewModel
    {
        public DetailsViewModel(NancyContext context)
            : base(context)
        {
            // Every field starts empty rather than null, and the caller fills them in after
            // construction. CanResetPassword stays false until it is set.
            FirstName = string.Empty;
            LastName = string.Empty;
            Id = string.Empty;
            EmailAddress = string.Empty;
            Customer = new CustomerWrapper();
            ChamberList = new List<Chamber>();
            ExportRequests = new List<ExportRequest>();
        }

		public string FirstName { get; set; }
        public string LastName { get; set; }
        public CustomerWrapper Customer { get; set; }
        public string Id { get; set; }
        public string EmailAddress { get; set; }
        public List<Chamber> ChamberList { get; set; }
        public List<ExportRequest> ExportRequests { get; set; }
        public bool CanResetPassword { get; set; }

        public class CustomerWrapper
        {
            public CustomerWrapper()
            {
                Id = string.Empty;
                CustomerName = string.Empty;
            }

            /// <summary>
            /// A null customer keeps the empty values set by the chained parameterless constructor.
            /// </summary>
            public CustomerWrapper(Data.Customer customer)
                : this()
            {
                if (customer != null)
                {
                    Id = customer.Id;
                    CustomerName = customer.CustomerName;
                }
            }

            public string Id { get; set; }
            public string CustomerName { get; set; }
        }

        public class Chamber
        {
            public Chamber()
            {
                Reset();
            }

            public Chamber(Data.Chamber chamber)
            {
                // A null chamber gets the same empty values as the parameterless constructor.
                // Reset does not assign Id, so Id stays null.
                if (chamber == null)
                {
                    Reset();
                    return;
                }

                Id = chamber.Id.ToString();
                SerialNumber = chamber.SerialNumber;
                CustomerId = chamber.CustomerId;
                // Copies only the timestamp and program mode from the data status.
                CurrentStatus = new ChamberStatus(chamber.CurrentStatus);
            }

            public string Id { get; set; }
			public string SerialNumber { get; set; }
			public string CustomerId { get; set; }
            public ChamberStatus CurrentStatus { get; set; }

            private void Reset()
            {
                SerialNumber = string.Empty;
                CustomerId = string.Empty;
                CurrentStatus = new ChamberStatus();
            }
        }

        public class ChamberStatus
        {
            public ChamberStatus()
            {
                // The default timestamp is the server's local current time, not a value from the
                // data.
                Timestamp = System.DateTime.Now;
                ProgramMode = string.Empty;
            }

            public ChamberStatus(Data.ChamberStatus status)
            {
                Timestamp = status.Timestamp;
                ProgramMode = status.ProgramMode;
            }

            public System.DateTime Timestamp { get; set; }
            public string ProgramMode { get; set; }
        }

        public class ExportRequest
        {
            public ExportRequest()
            {
                Id = string.Empty;
                SerialNumber = string.Empty;
                StartDate = string.Empty;
                EndDate = string.Empty;
            }

            public ExportRequest(Data.ExportRequest request, IDataStore db)
            {
				Id = request.Id;
                // Each request costs one chamber lookup in the data store to get its serial
                // number.
                SerialNumber = db.GetChamber(request.ChamberId.ToString()).SerialNumber;
                // Invariant culture keeps the date text the same whatever the server locale.
                StartDate = request.StartDate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                EndDate = request.EndDate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A request with no description is shown as "Export".
                Description = request.Description ?? "Export";
            }

            public string Description { get; set; }
            public string Id { get; set; }
            public string SerialNumber { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
        }
    }
}
