/*
 * Tests for ProjectsDetailsThread that build fake project files with a fixed 2048-byte header,
 * queue them, start the reader, and check the ProjectDetail events, Stop, and restarting while a
 * handler is still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using RenbeVel;
using Xunit;

namespace RenbeVel.Tests
{
	public class ProjectsTests
	{
		/// <summary>
		/// The header is padded with spaces. It holds count + 40 as an Int32 at offset 0 and three
		/// ASCII fields at fixed offsets. The reader is expected to report count and the texts
		/// without padding, so 7 is stored as 47.
		/// </summary>
		static string WriteProject(int count,string bezeichnung,string gewerk,string status)
		{
			byte[] header = Encoding.ASCII.GetBytes(new string(' ',2048));
			BitConverter.GetBytes(count + 40).CopyTo(header,0);
			Encoding.ASCII.GetBytes(bezeichnung).CopyTo(header,0x18C);
			Encoding.ASCII.GetBytes(gewerk).CopyTo(header,0x1E2);
			Encoding.ASCII.GetBytes(status).CopyTo(header,0x2D9);
			string fileName = Path.GetTempFileName();
			File.WriteAllBytes(fileName,header);
			return fileName;
		}

		[Fact]
		public void ReadsHeadersOfReadableFilesThenStops()
		{
			string empty = Path.GetTempFileName();
			List<IProjectDetailEventArg> details = new List<IProjectDetailEventArg>();
			ManualResetEvent stopped = new ManualResetEvent(false);
			ProjectsDetailsThread reader = new ProjectsDetailsThread();
			reader.ProjectDetail += delegate(IProjectDetailEventArg arg) { details.Add(arg); };
			reader.ThreadStopped += delegate() { stopped.Set(); };
			string project = WriteProject(7,"Rathaus Nord","Elektro","Angebot");
			Assert.Equal(0,reader.AddProject(project));
			// AddProject returns the queue index even for a file that does not exist, so these
			// calls return 0, 1 and 2.
			Assert.Equal(1,reader.AddProject(Path.Combine(Path.GetTempPath(),"kein-projekt.prj")));
			Assert.Equal(2,reader.AddProject(empty));
			reader.Start();
			Assert.True(stopped.WaitOne(10000));

			// The missing file raises no event. The empty file still raises one, with its own
			// index 2, zero positions and empty texts, so indices can have gaps.
			Assert.Equal(2,details.Count);
			Assert.Equal(new object[] { 0,project,"Rathaus Nord","Elektro","Angebot",7 },
				new object[] { details[0].Index,details[0].Projekt,details[0].Bezeichnung,details[0].Gewerk,details[0].Status,details[0].NumPositionen });
			Assert.Equal(new object[] { 2,0 },new object[] { details[1].Index,details[1].NumPositionen });
			Assert.Equal("",details[1].Bezeichnung + details[1].Gewerk + details[1].Status);
		}

		[Fact]
		public void EmptyProjectNameThrows()
		{
			Assert.Throws<ArgumentException>(() => new ProjectsDetailsThread().AddProject(""));
		}

		[Fact]
		public void StopEndsTheReadingWhileItRuns()
		{
			// Twenty thousand queued copies keep the worker busy long enough for Stop to land
			// midway. At least one event but not all of them must arrive.
			const int files = 20000;
			int events = 0;
			int stops = 0;
			ManualResetEvent first = new ManualResetEvent(false);
			ProjectsDetailsThread reader = new ProjectsDetailsThread();
			reader.ProjectDetail += delegate(IProjectDetailEventArg arg) { Interlocked.Increment(ref events); first.Set(); };
			reader.ThreadStopped += delegate() { Interlocked.Increment(ref stops); };
			string project = WriteProject(1,"A","B","C");
			for (int i = 0; i < files; i++)
			{
				reader.AddProject(project);
			}
			reader.Start();
			Assert.True(first.WaitOne(10000));
			reader.Stop();

			Assert.InRange(events,1,files - 1);
			Assert.True(stops >= 1);
		}

		[Fact]
		public void RestartWhileAnEventRunsLeavesTheNewWorkerStoppable()
		{
			int events = 0;
			int stops = 0;
			// One pair of events per handler call: entered signals that a call has begun, and
			// release lets that call return.
			ManualResetEvent[] entered = { new ManualResetEvent(false),new ManualResetEvent(false) };
			ManualResetEvent[] release = { new ManualResetEvent(false),new ManualResetEvent(false) };
			ProjectsDetailsThread reader = new ProjectsDetailsThread();
			reader.ProjectDetail += delegate(IProjectDetailEventArg arg)
			{
				// n numbers the calls from 0, and only the first two calls block until they are
				// released.
				int n = Interlocked.Increment(ref events) - 1;
				if (n < 2)
				{
					entered[n].Set();
					release[n].WaitOne(10000);
				}
			};
			reader.ThreadStopped += delegate() { Interlocked.Increment(ref stops); };
			string project = WriteProject(1,"A","B","C");
			reader.AddProject(project);
			reader.AddProject(project);
			reader.Start();
			Assert.True(entered[0].WaitOne(10000));
			// The second Start happens while the first worker is still blocked inside call 0.
			reader.Start();
			Assert.True(entered[1].WaitOne(10000));
			release[0].Set();
			// Polls for up to 10 seconds, in 100 ms steps, until two ThreadStopped events have
			// arrived, while the second handler is still blocked.
			for (int i = 0; (i < 100)&&(stops < 2); i++) Thread.Sleep(100);

			Assert.Equal(new int[] { 2,2 },new int[] { events,stops });
			// Stop must raise a third ThreadStopped before it returns, which shows the newer
			// worker still responds to Stop.
			reader.Stop();
			Assert.Equal(3,stops);
			// Releasing the last blocked handler lets its worker thread finish.
			release[1].Set();
		}
	}
}
