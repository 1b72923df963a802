using SmartInput.Core.Diagnostics;

namespace SmartInput.WinUI.Tests;

/// <summary>The records the app's crash handlers and end-of-session handler leave for the next start to judge.</summary>
public class SessionRecordTests
{
    /// <summary>
    /// A handled fault from RecordFault must not count against the session. Only a terminating
    /// Record is listed for the marker.
    /// </summary>
    [Fact]
    public void A_crash_record_belongs_to_its_session_and_a_handled_faults_record_does_not()
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid())).FullName;
        try
        {
            var context = new CrashContext("1.0.0", "abc", "", "portable", "", "", DateTimeOffset.Now.AddMinutes(-1), false, false);
            var marker = SessionMarkerStore.Begin(directory, context, "Automatic");
            CrashRecorder.Configure(directory, context);

            CrashRecorder.RecordFault("xaml", new InvalidOperationException());
            Assert.Empty(SessionMarkerStore.CrashRecordsOf(directory, marker));

            CrashRecorder.Record("xaml", new InvalidOperationException(), terminating: true);
            var record = Assert.Single(SessionMarkerStore.CrashRecordsOf(directory, marker));
            // The record named by CrashRecordsOf is a file in the same directory.
            Assert.Contains("\"isTerminating\": true", File.ReadAllText(Path.Combine(directory, record)));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void Who_ended_the_session_is_read_back_from_its_marker()
    {
        var marker = new SessionMarker(42, DateTimeOffset.Now, "1.0.0", "abc", false, "Automatic", DateTimeOffset.Now, true, false, null, [])
        {
            EndedBy = "installer",
        };

        // EndedBy is set outside the constructor and must still survive the ToJson/Parse round
        // trip.
        Assert.Equal("installer", SessionMarkerStore.Parse(System.Text.Encoding.UTF8.GetString(SessionMarkerStore.ToJson(marker)))!.EndedBy);
    }
}
