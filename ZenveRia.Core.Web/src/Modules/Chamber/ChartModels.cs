/*
 * Plain property bags for chart data. ChartMetadata holds the series names for the left and right
 * axes and the first and last timestamps. GetChartRequest carries a chamber id, the chosen left
 * and right axes and the slider's minimum and maximum.
 */
using System.Collections.Generic;
using ZenveRia.Core.Data;
using static ZenveRia.Core.Web.Configuration.Settings;
using ZenveRia.Core.Web.Modules.Shared;
using ZenveRia.Core.Web.Services.Authentication;
using Newtonsoft.Json;
using NLog;
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using Nancy.ModelBinding;

namespace ZenveRia.Core.Web.Modules.Chamber
{
    public class ChartMetadata
    {
        public List<string> left { get; set; }
        public List<string> right { get; set; }

        public long firstTimestamp { get; set; }
        public long lastTimestamp { get; set; }
    }

    public class GetChartRequest
    {
        public string chamberId { get; set; }
        public string leftAxis { get; set; }
        public string rightAxis { get; set; }
        public long minSlider { get; set; }
        public long maxSlider { get; set; }
    }
}
