/*
 * Checks the service contracts: how the comparer orders system services by priority, that priority
 * steps refuse to go past either end, which entries a data item change list keeps, and what text
 * the assembly-level PublishEvent attribute gives back. The attribute declared above the namespace
 * is the one the last test reads.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Core.Interfaces;
using Xunit;

[assembly: PublishEvent("Test.Event", "EventName", "EventDescription", typeof(Tests.ServiceContractsTests))]

namespace Tests
{
	public class ServiceContractsTests
	{
		class Service : ISystemService
		{
			public Service(string name, int priority) { Name = name; Priority = priority; }
			public string Name { get; private set; }
			public int Priority { get; private set; }
		}

		[Fact]
		public void ServicesAreOrderedByPriorityHighestFirst()
		{
			var services = new object[]
			{
				new Service("low", SystemServicePriority.Low),
				new Service("after normal", SystemServicePriority.GetLower(SystemServicePriority.Normal)),
				null,
				new Service("highest", SystemServicePriority.Highest),
				new Service("before normal", SystemServicePriority.GetHigher(SystemServicePriority.Normal)),
				new Service("normal", SystemServicePriority.Normal),
			};
			// The null entry is sorted before every service, so the names are checked from the
			// second slot on.
			Array.Sort(services, new SystemServiceComparer());
			Assert.Null(services[0]);
			Assert.Equal(new[] { "highest", "before normal", "normal", "after normal", "low" },
				services.Skip(1).Select(s => ((ISystemService)s).Name));
		}

		[Fact]
		public void PriorityStepsStopAtTheEnds()
		{
			Assert.Throws<ArgumentOutOfRangeException>(() => SystemServicePriority.GetHigher(SystemServicePriority.Highest));
			Assert.Throws<ArgumentOutOfRangeException>(() => SystemServicePriority.GetLower(SystemServicePriority.Lowest));
		}

		[Fact]
		public void ChangeListHoldsOnlyWhatDiffers()
		{
			// Item a is only in the first list and gets Unsubscribe, c is only in the second and
			// gets Subscribe, and b is in both, so it is left out: two changes.
			var args = new DataItemsChangedEventArgs(new[] { "a", "b" }, new[] { "b", "c" });
			Assert.Equal(2, args.Changes.Count);
			Assert.Equal(DataItemHint.Unsubscribe, args.Find("a").Hint);
			Assert.Equal(DataItemHint.Subscribe, args.Find("c").Hint);
			Assert.False(args.Contains("b"));
			// A name already in the list cannot be added again, even with a different hint.
			Assert.Throws<InvalidOperationException>(() => args.Add("c", DataItemHint.Unsubscribe));
		}

		[Fact]
		public void PublishEventTextComesFromTheLanguageResources()
		{
			// Single also checks that this assembly declares exactly one such attribute.
			var attribute = (PublishEventAttribute)typeof(ServiceContractsTests).Assembly
				.GetCustomAttributes(typeof(PublishEventAttribute), false).Single();
			Assert.Equal("Test.Event", attribute.EventId);
			// The attribute was given the keys EventName and EventDescription; the expected
			// strings are what those keys give for the invariant culture.
			Assert.Equal("Printer events", attribute.GetName(CultureInfo.InvariantCulture));
			Assert.Equal("Raised by a printer", attribute.GetDescription(CultureInfo.InvariantCulture));
		}
	}
}
