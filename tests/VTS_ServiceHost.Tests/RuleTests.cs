/*
 * Tests the service host's rules by calling them directly. The generic Diff comparison is used
 * through its public API. Program's private methods for parsing, filtering, assembly names, log
 * levels and commands are found by reflection in the assembly that defines Diff. Instance methods
 * run on a fresh Program, which Activator may create through a non-public constructor.
 */
namespace VTS_ServiceHost.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel.Configuration;

    using Vision.Log;

    using VSoft.Framework.Environment.Configuration;

    using Xunit;

    /// <summary>
    /// The rules the jobs rest on, called directly; Program's private members by reflection.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Program is found by its full name in the assembly that holds Diff&lt;&gt;, so the tests
        /// need no public access to it.
        /// </summary>
        private static readonly Type Sm_program = typeof(Diff<>).Assembly.GetType("VTS_ServiceHost.Program");

        private static object Call(string a_method, object a_instance, params object[] a_args)
        {
            // The flags find both static and instance non-public methods; static calls pass null
            // as the instance.
            return Sm_program.GetMethod(a_method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(a_instance, a_args);
        }

        [Fact]
        public void DiffCompare_SortsItemsByIdAndValue()
        {
            // byId pairs items across the two lists, and byValue then decides whether a paired
            // item changed.
            var byId = new LambdaEqualityComparer<Tuple<string, int>>((x, y) => x.Item1 == y.Item1);
            var byValue = new LambdaEqualityComparer<Tuple<string, int>>((x, y) => x.Item2 == y.Item2);
            var old = new[] { Tuple.Create("same", 1), Tuple.Create("changed", 1), Tuple.Create("removed", 1) };
            // "same" is paired with an equal value, "changed" goes from 1 to 2, "removed" is only
            // in old and "added" is only in new, so each bucket holds one item.
            var diff = Diff<Tuple<string, int>>.Compare(old, new[] { Tuple.Create("added", 1), Tuple.Create("changed", 2), Tuple.Create("same", 1) }, byId, byValue);

            Assert.Equal("added", diff.Added.Single().Item1);
            Assert.Equal("removed", diff.Removed.Single().Item1);
            Assert.Equal(2, diff.Changed.Single().New.Item2);
            Assert.Equal("same", diff.Same.Single().Old.Item1);
            Assert.True(diff.HasChanges);
            // Comparing old with its own reverse shows that order alone is not a change.
            Assert.False(Diff<Tuple<string, int>>.Compare(old, old.Reverse().ToList(), byId, byValue).HasChanges);
        }

        /// <summary>
        /// The expected results treat digits as indexes and other tokens as case-sensitive names.
        /// "2 -1 b" therefore selects nothing, while a null setting keeps every service.
        /// </summary>
        [Theory]
        [InlineData("0", "A")]
        [InlineData("B", "B")]
        [InlineData("0, B;", "A,B")]
        [InlineData("2 -1 b", "")]
        [InlineData(null, "A,B")]
        public void ServicesToStart_SelectsByIndexOrName(string a_setting, string a_expected)
        {
            var program = Activator.CreateInstance(Sm_program, true);
            var services = new List<ServiceElement> { new ServiceElement { Name = "A" }, new ServiceElement { Name = "B" } };
            var filter = (string[])Call("ParseServicesToStart", null, a_setting);
            var selected = (List<ServiceElement>)Call("FilterServicesToStart", program, services, filter);
            Assert.Equal(a_expected, string.Join(",", selected.Select(s => s.Name)));
        }

        /// <summary>
        /// Only names that carry a version part count, and XmlSerializers and resources assemblies
        /// are excluded.
        /// </summary>
        [Theory]
        [InlineData("Lib", false)]
        [InlineData("Lib, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", true)]
        [InlineData("Lib.XmlSerializers, Version=1.0.0.0, Culture=neutral", false)]
        [InlineData("Lib.resources, Version=1.0.0.0, Culture=de", false)]
        public void IsInterestingAsmName_ReportsOnlyFullNonSatelliteNames(string a_name, bool a_expected)
        {
            Assert.Equal(a_expected, Call("IsInterestingAsmName", null, a_name));
        }

        /// <summary>
        /// Lower levels map to more severe entry types: 90 is an error, 300 a warning and 900
        /// information.
        /// </summary>
        [Theory]
        [InlineData(90, EventLogEntryType.Error)]
        [InlineData(300, EventLogEntryType.Warning)]
        [InlineData(900, EventLogEntryType.Information)]
        public void LogLevels_MapToEventLogTypes(int a_level, EventLogEntryType a_expected)
        {
            Assert.Equal(a_expected, Call("VisionLogLevel2EventLogEntryType", null, new LogMessage { Level = a_level }));
        }

        [Theory]
        [InlineData("diag memory", true)]
        [InlineData("STATUS", false)]
        public void DiagCommand_IsHandled(string a_command, bool a_handled)
        {
            var program = Activator.CreateInstance(Sm_program, true);
            // The result tells whether the default handlers took the command: "diag memory" is
            // handled and "STATUS" is not.
            Assert.Equal(a_handled, Call("DefaultOnCommandHandlers", program, EnvNode.Default, new EnvNode.CmdEventArgs(a_command)));
        }
    }
}
