/*
 * Builds the chart payload for one chamber. It picks a bounded set of sample times across the
 * whole recording and the slider range, finds the stored containers holding them, and turns each
 * sampled minute into set-point and process-value points plus a light and event snapshot. The
 * constructor does all of this in order: MakeRequiredTimestamps sets the sample times and both gap
 * thresholds, one store query maps each time to a container and minute offset, a second fetches
 * only those containers and columns, and the main loop emits points. Where samples are too far
 * apart, zero points and all-off light snapshots are placed one minute inside the gap. Series and
 * light maps keep the first value written at a timestamp, and GetJson serializes the result.
 */
using ZenveRia.Core.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Globalization;

namespace ZenveRia.Core.Web.Modules.Chamber
{
  public class GraphDataConverter
  {
    /// <summary>
    /// Lower bound, in minutes, for both gap thresholds computed in MakeRequiredTimestamps.
    /// </summary>
    private const int MinimumTimeGap = 30;
    /// <summary>
    /// Minutes an edge gap must exceed in CheckEdgeForGap, together with the focus threshold.
    /// </summary>
    private const int MinimumEdgeTimeGap = 5;
    /// <summary>
    /// Minutes added to a gap's start, or subtracted from its end (below), so the zero markers sit
    /// one minute inside the gap and never land on the real samples that bound it.
    /// </summary>
    private const int StartTimeAdjustment = 1;
    private const int EndTimeAdjustment = -1;
    /// <summary>
    /// Series keyed "&lt;tag&gt;_setPoint" and "&lt;tag&gt;_processValue", created lazily by
    /// AddDataPoints.
    /// </summary>
    private readonly Dictionary<string, List<DataPoint>> _dataLists = new Dictionary<string, List<DataPoint>>();
    /// <summary>
    /// Key order of first creation, set point before process value for each tag; this order decides
    /// the order of the arrays in the serialized data.
    /// </summary>
    private readonly List<string> _dataListsOrder = new List<string>();
    /// <summary>
    /// Both defaults are replaced by MakeRequiredTimestamps, which the constructor calls before any
    /// gap check, so in practice each is at least MinimumTimeGap.
    /// </summary>
    private int _allowableTimeGapForFocus = 15;
    private int _allowableTimeGapForBase = 15;

    /// <summary>
    /// Shape of the JSON returned by GetJson; the lower-case property names become the JSON keys.
    /// </summary>
    private class GraphDataJson
    {
      public GraphDataJson()
      {
        data = new List<List<DataPoint>>();
        lightData = new Dictionary<string, LightDataPoint>();
        selected = new List<string>();
      }

      public List<List<DataPoint>> data { get; set; }
      /// <summary>
      /// Light and event snapshot per sample, keyed by the Unix epoch seconds written with the
      /// invariant culture.
      /// </summary>
      public Dictionary<string, LightDataPoint> lightData { get; set; }
      /// <summary>
      /// Axis labels built in the constructor, for the left axis and then the right.
      /// </summary>
      public List<string> selected { get; set; }
    }

    private class LightDataPoint
    {
      public LightDataPoint()
      {
        summary = string.Empty;
        icon = string.Empty;
        details = new List<List<string>>();
      }

      public string summary { get; set; }

      public string icon { get; set; }

      public List<List<string>> details { get; set; }

      /// <summary>
      /// Appends a name/state pair, opening a new row once the last row holds 10 entries, so each
      /// row carries at most five pairs.
      /// </summary>
      public void Add(string light, string state)
      {
        var current = details.LastOrDefault();
        if (current == null || current.Count == 10)
        {
          var newRow = new List<string>();
          details.Add(newRow);
          current = newRow;
        }

        current.Add(light);
        current.Add(state);
      }

      /// <summary>
      /// Same as Add, but forceNewRow lets the first event start its own row so events never share
      /// a row with lights.
      /// </summary>
      public void AddEvent(string eventName, string eventState, bool forceNewRow = false)
      {
        var current = details.LastOrDefault();
        if (current == null || current.Count == 10 || forceNewRow)
        {
          var newRow = new List<string>();
          details.Add(newRow);
          current = newRow;
        }

        current.Add(eventName);
        current.Add(eventState);
      }
    }

    /// <summary>
    /// A chart point: x is Unix epoch seconds and y the scaled value; equality and ordering look at
    /// x only, so Sort orders a series by time and y is ignored when comparing.
    /// </summary>
    private class DataPoint : IEquatable<DataPoint>, IComparable<DataPoint>
    {
      public long x { get; set; }

      public double y { get; set; }

      public int SortByTimeAscending(long t1, long t2)
      {
        return t1.CompareTo(t2);
      }

      public override bool Equals(object obj)
      {
        if (obj == null)
        {
          return false;
        }

        DataPoint objAsDataPoint = obj as DataPoint;
        if (objAsDataPoint == null)
        {
          return false;
        }

        return Equals(objAsDataPoint);
      }

      public bool Contains(long time)
      {
        return x == time;
      }

      public bool Equals(DataPoint other)
      {
        if (other == null)
        {
          return false;
        }

        return (this.x.Equals(other.x));
      }

      public int CompareTo(DataPoint other)
      {
        if (other == null)
        {
          // A null is ranked after any point.
          return -1;
        }

        return x.CompareTo(other.x);
      }
    }

    /// <summary>
    /// One requested sample time and its offset, in minutes, from the start of the container that
    /// holds it.
    /// </summary>
    private class GraphDataRequest
    {
      public GraphDataRequest(long requested, int offset)
      {
        this.RequestedTimestamp = requested;
        this.ContainerOffset = offset;
      }

      public long RequestedTimestamp { get; private set; }

      public int ContainerOffset { get; private set; }
    }

    /// <summary>
    /// A stretch without samples, both ends in Unix epoch seconds.
    /// </summary>
    private class TimeGap
    {
      public long StartTime { get; set; }

      public long EndTime { get; set; }
    }

    private GraphDataJson SerializationObject { get; set; }

    /// <summary>
    /// Marks a missing stretch at one edge of the selection: when lastTime is more than both the
    /// focus threshold and MinimumEdgeTimeGap after firstTime, or lastTime equals selectionEdge,
    /// zero points and an all-off snapshot go at firstTime plus one minute and lastTime minus one
    /// minute. Example: threshold 30, firstTime t, lastTime t+3600: t+1800 &lt; t+3600, so markers
    /// at t+60 and t+3540.
    /// </summary>
    private void CheckEdgeForGap(List<string> tagList, Core.Data.Chamber chamber, long firstTime, long lastTime, long selectionEdge)
    {
      var firstDate = firstTime.ToDateTime();
      var lastDate = lastTime.ToDateTime();
      var isGap = firstDate.AddMinutes(_allowableTimeGapForFocus) < lastDate;

      // && binds tighter than ||, so a match with selectionEdge adds the markers whatever the
      // distance.
      if (firstDate.AddMinutes(MinimumEdgeTimeGap) < lastDate && isGap || lastTime == selectionEdge)
      {
        var startLightPoint = MakeInertLight(chamber);
        AddLightDataPoint(firstTime + StartTimeAdjustment * 60, startLightPoint);
        AddLightDataPoint(lastTime + EndTimeAdjustment * 60, startLightPoint);

        AddDataPoints(tagList, firstTime + StartTimeAdjustment * 60, chamber, 0, 0);
        AddDataPoints(tagList, lastTime + EndTimeAdjustment * 60, chamber, 0, 0);
      }
    }

    public GraphDataConverter(Core.Data.IDataStore db, Core.Data.Chamber chamber, GetChartRequest requestInfo)
    {
      // Must run first: it also sets the gap thresholds used by CheckForGaps and CheckEdgeForGap.
      // The list is sorted ascending and never empty, since it always holds the container end
      // time, so First and Last below are safe to call.
      var timestampRequestList = MakeRequiredTimestamps(db, chamber, requestInfo);

      // capture original slider bounds; unset ones are the first and last requested times
      var initialMinSlider = requestInfo.minSlider != 0 ? requestInfo.minSlider : timestampRequestList.First();
      var initialMaxSlider = requestInfo.maxSlider != 0 ? requestInfo.maxSlider : timestampRequestList.Last();
      var initialMinSliderDateTime = initialMinSlider.ToDateTime();
      var initialMaxSliderDateTime = initialMaxSlider.ToDateTime();

      // selection is the focused on area. minSlider and maxSlider will refer to this area.
      var selectionMinTime = initialMinSlider;
      var selectionMaxTime = initialMaxSlider;

      // Must exist before any AddLightDataPoint call, which writes into it.
      SerializationObject = new GraphDataJson();

      var columnsList = new List<string>();

      InputConfig leftInput = GetInputConfigByInputName(chamber, requestInfo.leftAxis);
      if (leftInput != null)
      {
        columnsList.Add(leftInput.Tag);
        // A label such as "Temp Process Value ( C )" for Name "Temp" and Units "C"; blank units
        // leave the suffix off. The set-point label is added only when the input has set points
        // enabled.
        string units = string.IsNullOrWhiteSpace(leftInput.Units) ? string.Empty : String.Format(" ( {0} )", leftInput.Units);
        if (leftInput.IsSetPointEnabled)
        {
            SerializationObject.selected.Add(string.Format("{0} Set Point{1}", leftInput.Name, units));
        }
        SerializationObject.selected.Add(string.Format("{0} Process Value{1}", leftInput.Name, units));
      }

      InputConfig rightInput = GetInputConfigByInputName(chamber, requestInfo.rightAxis);
      if (rightInput != null)
      {
        columnsList.Add(rightInput.Tag);
        string units = string.IsNullOrWhiteSpace(rightInput.Units) ? string.Empty : String.Format(" ( {0} )", rightInput.Units);
        if (rightInput.IsSetPointEnabled)
        {
            SerializationObject.selected.Add(string.Format("{0} Set Point{1}", rightInput.Name, units));
        }
        SerializationObject.selected.Add(string.Format("{0} Process Value{1}", rightInput.Name, units));
      }

      // First query: the containers covering the requested times, each with a start Timestamp and
      // a Count of one-minute cells.
      var slices = db.GetChamberDataReadableLimited(chamber.Id, timestampRequestList).ToList();

      // Counts requests already matched; the scan for each later container starts there, which
      // relies on containers arriving in ascending time order.
      int startIndex = 0;
      var slicesGroupedByContainerEpoch = new Dictionary<long, List<GraphDataRequest>>();
      var missingTimesList = new List<TimeGap>();
      long? previousTimestamp = null;
      bool checkedRightEdge = false;
      bool checkedLeftEdge = false;
      foreach(var slice in slices)
      {
        
        long sliceEpoch = slice.Timestamp.ToUnixEpoch();
        long sliceEndEpoch = sliceEpoch + (slice.Count - 1) * 60;

        for (var requestIndex = startIndex; requestIndex < timestampRequestList.Count; requestIndex++)
        {
          var timestamp = timestampRequestList[requestIndex];
          if (timestamp > sliceEndEpoch)
          {
            // Requests are sorted, so none after this one can fall inside the current container.
            break;
          }

          if (sliceEpoch <= timestamp && timestamp <= sliceEndEpoch)
          {
            // Minute index into the container. Example: container starts at 600 with Count 10, so
            // it ends at 1140; request 780 gives offset (780-600)/60 = 3. Requests between
            // containers match nothing and yield no point.
            int offset = (int)(timestamp - sliceEpoch) / 60;
            GraphDataRequest request = new GraphDataRequest(timestamp, offset);

            if (slicesGroupedByContainerEpoch.ContainsKey(sliceEpoch))
            {
              slicesGroupedByContainerEpoch[sliceEpoch].Add(request);
            }
            else
            {
              slicesGroupedByContainerEpoch[sliceEpoch] = new List<GraphDataRequest> { request };
            }

            startIndex++;
          }
        }
      }

      var keyList = slicesGroupedByContainerEpoch.Keys;
      // Second query: only containers that received a request, and only the axis columns; Distinct
      // drops the duplicate when both axes use the same tag.
      var chamberReadableSlices = db.GetChamberDataReadable(chamber.Id, keyList, columnsList.Distinct());

      // Axis tags with the duplicate removed, so a shared tag gets one pair of series.
      List<string> fullListOfTags = new List<string>();
      if (leftInput != null)
      {
        fullListOfTags.Add(leftInput.Tag);
      }

      if (rightInput != null)
      {
        if (!fullListOfTags.Contains(rightInput.Tag))
        {
          fullListOfTags.Add(rightInput.Tag);
        }        
      }

      foreach (var slice in chamberReadableSlices)
      {
        long currentTimestamp = slice.Timestamp.ToUnixEpoch();
        if (!slicesGroupedByContainerEpoch.ContainsKey(currentTimestamp))
        {
          continue;
        }

        foreach (var request in slicesGroupedByContainerEpoch[currentTimestamp])
        {
          long current = request.RequestedTimestamp;
          DateTime currentTimeStampDateTime = current.ToDateTime();
          // The first request processed seeds the previous time, so no gap is found before it.
          previousTimestamp = previousTimestamp == null ? current : previousTimestamp;
          int index = request.ContainerOffset;

          // selectionMaxTime falls to the earliest processed time at or after the slider minimum,
          // and selectionMinTime below climbs to the latest processed time at or before the slider
          // maximum; CheckEdgeForGap uses both.
          if (current < selectionMaxTime && initialMinSlider <= current)
          {
            selectionMaxTime = current;
          }
          if (current > selectionMinTime && initialMaxSlider >= current)
          {
            selectionMinTime = current;
          }

          // The edge flags persist across iterations through ref, so each slider edge is checked
          // at most once.
          missingTimesList = CheckForGaps(currentTimeStampDateTime, initialMinSliderDateTime, initialMaxSliderDateTime, initialMinSlider, initialMaxSlider, previousTimestamp.Value, current, ref checkedLeftEdge, ref checkedRightEdge);
          // Kept as a running maximum, so an earlier time processed later does not move it back.
          previousTimestamp = (current > previousTimestamp) ? current : previousTimestamp;
          // Zero markers are written before the real point at current; since postLightTime is a
          // minute before current, the real value still gets its own timestamp.
          foreach (var timeGap in missingTimesList)
          {
            var preLightTime = timeGap.StartTime.ToDateTime().AddMinutes(StartTimeAdjustment).ToUnixEpoch();
            var postLightTime = timeGap.EndTime.ToDateTime().AddMinutes(EndTimeAdjustment).ToUnixEpoch();

            var preLightDataPoint = MakeInertLight(chamber);
            AddDataPoints(fullListOfTags, preLightTime, chamber, 0, 0);
            AddLightDataPoint(preLightTime, preLightDataPoint);

            AddDataPoints(fullListOfTags, postLightTime, chamber, 0, 0);
            AddLightDataPoint(postLightTime, preLightDataPoint);
          }
          missingTimesList.Clear();

          // Real values and the snapshot are added after any gap markers; an existing point at
          // this time is kept, not replaced.
          AddDataPoints(fullListOfTags, slice, index, current);
          AddLightDataPoint(current, MakeLightDataPoint(slice, chamber, index));
        }
      }

      // if there was a selection
      if (initialMinSlider != initialMaxSlider)
      {
        // Trailing gap: from the last processed time within the slider up to the slider maximum.
        CheckEdgeForGap(fullListOfTags, chamber, selectionMinTime, initialMaxSlider, initialMinSlider);
        // Leading gap: from the slider minimum down to the first processed time within the slider.
        CheckEdgeForGap(fullListOfTags, chamber, initialMinSlider, selectionMaxTime, initialMaxSlider);
      }
      // if no selection, or only single minutes selected.
      else
      {
        // Puts a zero point and an all-off snapshot at the single selected time, unless a real
        // value already sits there.
        AddDataPoints(fullListOfTags, initialMinSlider, chamber, 0, 0);
        AddLightDataPoint(initialMinSlider, MakeInertLight(chamber));
      }

      // Points were appended out of time order (gap and edge markers are added late), so each
      // series is sorted by x before it is stored.
      foreach (string columnName in _dataListsOrder)
      {
        _dataLists[columnName].Sort();
        SerializationObject.data.Add(_dataLists[columnName]);
      }

    }

    /// <summary>
    /// Builds the snapshot for one minute of a container: each light's percentage, a summary of
    /// Off, On or Partial with its icon, then each event as ON, OFF or empty.
    /// </summary>
    private LightDataPoint MakeLightDataPoint(ChamberData slice, Core.Data.Chamber chamber, int index)
    {
      int reportedCount = 0;
      int offCount = 0;
      int fullyOnCount = 0;
      var lightDataPoint = new LightDataPoint();

      foreach (string lightTag in chamber.CurrentConfig.OutputLightTags)
      {
        DataLight lightCells;
        // Drops the first three characters and parses the rest as a number, so a suffix "007"
        // shows as "7"; a non-numeric rest makes long.Parse throw.
        var lightName = long.Parse(lightTag.Substring(3)).ToString(CultureInfo.InvariantCulture);
        int value = -1;
        string valueString = "NA";
        if (slice.Lights.TryGetValue(lightTag, out lightCells))
        {
          // Integer division by the multiplier gives a whole percentage.
          value = lightCells.Values[index] / DataLight.Multiplier;
          valueString = value.ToString() + "%";
          reportedCount++;
        }

        // 0 to 10 counts as off and 100 or more as fully on; 11 to 99 count as neither, and a
        // missing light (-1) counts as neither and is not reported.
        if (value >= 0 && value <= 10)
        {
          offCount++;
        }
        else if (value >= 100)
        {
          fullyOnCount++;
        }

        lightDataPoint.Add(lightName, valueString);
      }

      // Compared with reported lights only. Example: 5%, 100%, 100% gives off 1, on 2, reported 3,
      // so Partial. With no reported lights, 0 == 0 makes the summary Off.
      if (offCount == reportedCount)
      {
        lightDataPoint.summary = "Off";
        lightDataPoint.icon = "../../Content/Images/status_lights_off.png";
      }
      else if (fullyOnCount == reportedCount)
      {
        lightDataPoint.summary = "On";
        lightDataPoint.icon = "../../Content/Images/status_lights_on.png";
      }
      else
      {
        lightDataPoint.summary = "Partial";
        lightDataPoint.icon = "../../Content/Images/status_lights_partial.png";
      }

      bool firstEvent = true;
      foreach (var eventTag in chamber.CurrentConfig.OutputEventTags)
      {
        DataLight eventCells;
        var eventName = long.Parse(eventTag.Substring(3)).ToString(CultureInfo.InvariantCulture);
        string valueString = string.Empty;

        if (slice.Lights.TryGetValue(eventTag, out eventCells))
        {
          // Any positive scaled value counts as ON; a tag missing from the slice leaves an empty
          // state.
          if (eventCells.Values[index] / DataLight.Multiplier > 0)
          {
            valueString = "ON";
          }
          else
          {
            valueString = "OFF";
          }
        }

        lightDataPoint.AddEvent(eventName, valueString, firstEvent);
        firstEvent = false;
      }

      return lightDataPoint;
    }

    /// <summary>
    /// Returns the gaps to mark before the sample at currentTimeStamp. largestTime is the latest
    /// time processed so far. Example: focus 30, base 120, largestTime 10:00 and current 10:45
    /// inside the slider: 10:30 &lt; 10:45 gives a gap marked at 10:01 and 10:44; outside the
    /// slider only the base rule applies, so it takes more than 120 minutes.
    /// </summary>
    private List<TimeGap> CheckForGaps(DateTime currentTimeStampDateTime, DateTime minSliderDateTime, DateTime maxSliderDateTime, long minSlider, long maxSlider, long largestTime, long currentTimeStamp, ref bool checkedLeftEdge, ref bool checkedRightEdge)
    {
      var missingTimesList = new List<TimeGap>();

      var largestTimeDateTime = largestTime.ToDateTime();
      // On the first sample past the slider minimum, a gap from the slider minimum is recorded
      // when that sample lies more than the focus threshold beyond it.
      if (!checkedLeftEdge && currentTimeStampDateTime > minSliderDateTime)
      {
        checkedLeftEdge = true;
        if (minSliderDateTime.AddMinutes(_allowableTimeGapForFocus) < currentTimeStampDateTime)
        {
          missingTimesList.Add(new TimeGap { StartTime = minSlider, EndTime = currentTimeStamp });
        }
      }

      // On the first sample past the slider maximum, a gap from the latest earlier sample to the
      // slider maximum is recorded when they are more than the focus threshold apart.
      if (!checkedRightEdge && currentTimeStampDateTime > maxSliderDateTime && largestTimeDateTime > minSliderDateTime)
      {
        checkedRightEdge = true;
        if (largestTimeDateTime.AddMinutes(_allowableTimeGapForFocus) < maxSliderDateTime)
        {
          missingTimesList.Add(new TimeGap { StartTime = largestTime, EndTime = maxSlider });
        }
      }

      var isDistantPoint = largestTimeDateTime.AddMinutes(_allowableTimeGapForFocus) < currentTimeStampDateTime;

      var isContainer = largestTimeDateTime.AddMinutes(_allowableTimeGapForBase) < currentTimeStampDateTime;

      
      // A gap outside the slider needs the wider base threshold; inside it, the narrower focus
      // threshold is enough.
      if (isContainer || (largestTime >= minSlider && largestTime <= maxSlider && isDistantPoint))
      {
        
        missingTimesList.Add(new TimeGap { StartTime = largestTime, EndTime = currentTimeStamp });
      }

      return missingTimesList;
    }

    /// <summary>
    /// An all-off snapshot used at gap markers: every light "0%" and every event "OFF", laid out in
    /// rows like MakeLightDataPoint.
    /// </summary>
    private LightDataPoint MakeInertLight(Core.Data.Chamber chamber)
    {
      var lightDataPoint = new LightDataPoint();
      lightDataPoint.summary = "Off";
      lightDataPoint.icon = "../../Content/Images/status_lights_off.png";
      foreach (string lightTag in chamber.CurrentConfig.OutputLightTags)
      {
        var lightName = long.Parse(lightTag.Substring(3)).ToString(CultureInfo.InvariantCulture);
        lightDataPoint.Add(lightName, "0%");
      }

      bool firstEvent = true;
      foreach (var eventTag in chamber.CurrentConfig.OutputEventTags)
      {
        var eventName = long.Parse(eventTag.Substring(3)).ToString(CultureInfo.InvariantCulture);
        var eventState = "OFF";
        lightDataPoint.AddEvent(eventName, eventState, firstEvent);
        firstEvent = false;
      }

      return lightDataPoint;
    }

    private void AddDataPoints(List<string> tagList, ChamberData slice, int index, long currentTimestamp)
    {
      foreach (string columnName in tagList)
      {
        // Blank tags and the literal "None" yield no series.
        if (string.IsNullOrEmpty(columnName) || columnName.Equals("None"))
        {
          continue;
        }

        var processVar = columnName + "_processValue";
        var setPointVar = columnName + "_setPoint";

        if (!_dataLists.ContainsKey(setPointVar))
        {
          _dataListsOrder.Add(setPointVar);
          _dataLists.Add(setPointVar, new List<DataPoint>());
        }

        if (!_dataLists.ContainsKey(processVar))
        {
          _dataListsOrder.Add(processVar);
          _dataLists.Add(processVar, new List<DataPoint>());
        }

        double processValue = 0;
        double setValue = 0;

        if (slice.Inputs.ContainsKey(columnName))
        {
          // Stored values are divided by 1000.0; a tag missing from the slice gives 0 for both
          // series.
          processValue = slice.Inputs[columnName].Values[index] / 1000.0;
          setValue = slice.Inputs[columnName].SetPoints[index] / 1000.0;
        }
        
        AddDataPoints(processVar, setPointVar, currentTimestamp, processValue, setValue);
      }
    }

    /// <summary>
    /// Adds the same constant pair, usually zero, at one time for every tag, creating series as
    /// needed.
    /// </summary>
    public void AddDataPoints(List<string> tagList, long timeStamp, Core.Data.Chamber chamber, double yValueProcess, double yValueSet)
    {
      foreach (string columnName in tagList)
      {
        if (string.IsNullOrEmpty(columnName) || columnName.Equals("None"))
        {
          continue;
        }

        var processVar = columnName + "_processValue";
        var setPointVar = columnName + "_setPoint";

        if (!_dataLists.ContainsKey(setPointVar))
        {
          _dataListsOrder.Add(setPointVar);
          _dataLists.Add(setPointVar, new List<DataPoint>());
        }

        if (!_dataLists.ContainsKey(processVar))
        {
          _dataListsOrder.Add(processVar);
          _dataLists.Add(processVar, new List<DataPoint>());
        }

        AddDataPoints(processVar, setPointVar, timeStamp, yValueProcess, yValueSet);
      }
    }

    /// <summary>
    /// Appends to each series only when it has no point at this time yet, so the first value
    /// written at a timestamp wins; the check scans the whole series.
    /// </summary>
    public void AddDataPoints(string processValueKey, string setPointKey, long timeStamp, double yValueProcess, double yValueSet)
    {
      var hasProcessPoint = _dataLists[processValueKey].Any(item => item.x == timeStamp);
      var hasSetPoint = _dataLists[setPointKey].Any(item => item.x == timeStamp);

      if (!hasProcessPoint)
      {
        _dataLists[processValueKey].Add(new DataPoint { x = timeStamp, y = yValueProcess });
      }

      if (!hasSetPoint)
      {
        _dataLists[setPointKey].Add(new DataPoint { x = timeStamp, y = yValueSet });
      }
    }

    private void AddLightDataPoint(long timeStamp, LightDataPoint lightDataPoint)
    {
      // Like the series, the first snapshot stored for a timestamp is kept.
      if (!SerializationObject.lightData.ContainsKey(timeStamp.ToString(CultureInfo.InvariantCulture)))
      {
        SerializationObject.lightData.Add(timeStamp.ToString(CultureInfo.InvariantCulture), lightDataPoint);
      }
    }

    // Responsible for making timestamps to get from DB
    public List<long> MakeRequiredTimestamps(Core.Data.IDataStore db, Core.Data.Chamber chamber, GetChartRequest requestInfo)
    {
        // Container start is the first record's start; the end below is the last record's start
        // plus Count cells of the recording resolution in minutes.
        var firstRecord = db.GetFirstChamberDataReadable(chamber.Id);
        var lastRecord = db.GetLastChamberDataReadable(chamber.Id);
        long containerStartTime = firstRecord.Timestamp.ToUnixEpoch();
        int resolutionInMinutes = chamber.RecordingResolution;
        long containerEndTime = lastRecord.Timestamp.ToUnixEpoch() + lastRecord.Count * 60 * resolutionInMinutes;

        // A zero slider value means unset and falls back to the container bounds; set values are
        // rounded down to a whole minute, e.g. 1000 becomes 960.
        long sliderMinTime = requestInfo.minSlider != 0 ? requestInfo.minSlider - requestInfo.minSlider % 60 : containerStartTime;
        long sliderMaxTime = requestInfo.maxSlider != 0 ? requestInfo.maxSlider - requestInfo.maxSlider % 60 : containerEndTime;

        // 100 samples close are what we want
        var requestedTimeStamps = new SortedSet<long>() { containerEndTime };

        // Up to about 100 samples spread over the whole recording, so the chart always has an
        // outline; the SortedSet drops duplicates.
        var sampleCloseToWholeSet = MakeRequiredTimestamps(containerStartTime, containerEndTime, 100, resolutionInMinutes);
        requestedTimeStamps.UnionWith(sampleCloseToWholeSet);

        // The remaining budget of the 400 total goes to the slider range.
        var remainingSamples = 400 - requestedTimeStamps.Count;

        var sampleFocusedOnSlider = MakeRequiredTimestamps(sliderMinTime, sliderMaxTime, remainingSamples, chamber.RecordingResolution);
        requestedTimeStamps.UnionWith(sampleFocusedOnSlider);

        TimeSpan focusRange = sliderMaxTime.ToDateTime().Subtract(sliderMinTime.ToDateTime());
        TimeSpan baseRange = containerEndTime.ToDateTime().Subtract(containerStartTime.ToDateTime());

        // Base threshold: 8 times the average minutes between samples, at least 30. Example: 14400
        // minutes over 350 samples gives 41 * 8 = 328.
        int allowableBase = ((int)(baseRange.TotalMinutes / requestedTimeStamps.Count)) * 8;
        _allowableTimeGapForBase = allowableBase < MinimumTimeGap ? MinimumTimeGap : allowableBase;

        // Focus threshold: 4 times the minutes per focus sample, at least 30. Example: 1440
        // minutes over 299 gives 4 * 4 = 16, raised to 30.
        int allowableFocus = ((int)(focusRange.TotalMinutes / remainingSamples)) * 4;
        _allowableTimeGapForFocus = allowableFocus < MinimumTimeGap ? MinimumTimeGap : allowableFocus;

        return requestedTimeStamps.ToList();
    }

    /// <summary>
    /// Indented JSON with the keys data, lightData and selected.
    /// </summary>
    public string GetJson()
    {
      return JsonConvert.SerializeObject(this.SerializationObject, Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// Sample times from first up to, but excluding, last. Short ranges step once per resolution
    /// interval from the unrounded first time; longer ranges use range/numSamples steps, each
    /// floored to a whole minute. Example: 600000 seconds and 100 samples give steps of 6000
    /// seconds; 3000 seconds at resolution 1 gives 50 one-minute steps.
    /// </summary>
    private IEnumerable<long> MakeRequiredTimestamps(long firstTimestamp, long lastTimestamp, int numSamples, int resolution)
    {
      long range = lastTimestamp - firstTimestamp;

      List<long> timestampRequests = new List<long>();
      // If the number of minutes to resolution is less than the number of samples default to sampling once a minute
      if (range < numSamples * 60 * resolution)
      {
        for (long curTime = firstTimestamp; curTime < lastTimestamp; curTime += 60 * resolution)
        {
          timestampRequests.Add(curTime);
        }
      }
      // Otherwise evenly distribute the samples along the given range
      else
      {
        double interval = (double)range / numSamples;
        double currentTime = firstTimestamp;
        while (currentTime < lastTimestamp)
        {
          timestampRequests.Add((long)(currentTime - currentTime % 60));
          currentTime += interval;
        }
      }

      return timestampRequests;
    }

    /// <summary>
    /// Matches an input by display name first, then by tag; null when neither matches, which the
    /// constructor treats as no axis.
    /// </summary>
    private InputConfig GetInputConfigByInputName(Core.Data.Chamber chamber, string inputName)
    {
      InputConfig result = chamber.CurrentConfig.Inputs.FirstOrDefault(i => i.Name == inputName);
      if (result == null)
      {
        result = chamber.CurrentConfig.Inputs.FirstOrDefault(i => i.Tag == inputName);
      }

      return result;
    }

  }
}
