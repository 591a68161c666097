/*
 * Checks that settings clone deeply, that Parallel.For runs each index exactly once, and that
 * resampling converts audio to the project sample rate.
 */
using System.Collections.Generic;
using System.Drawing;
using NiVE2.Utils;
using NiVE2.Utils.Threading;
using Xunit;

namespace NiVE2.Tests.Utils
{
	public class SettingTests
	{
		[Fact]
		public void SettingsCloneDeeply()
		{
			var comp = new CompositionSetting("c", "r", new Size(64, 48), 30, 2, 180, 0, 4);
			var compClone = (CompositionSetting)comp.Clone();
			Assert.NotSame(comp, compClone);
			Assert.True(comp.Equals(compClone));

			var renderer = new RendererSetting("r");
			renderer.Property["list"] = new List<int> { 1 };
			var rendererClone = (RendererSetting)renderer.Clone();
			((List<int>)renderer.Property["list"]).Add(2);
			Assert.Equal(new List<int> { 1 }, rendererClone.Property["list"]);
		}

		[Fact]
		public void ParallelForRunsEachIndexOnce()
		{
			Parallel.UseProcessorCount = 4;
			var counts = new int[1000];
			// Interlocked increments count every call, so a skipped or repeated index shows as 0
			// or 2.
			Parallel.For(0, counts.Length, i => System.Threading.Interlocked.Increment(ref counts[i]));
			Assert.All(counts, c => Assert.Equal(1, c));
		}

		[Fact]
		public void ResamplingConvertsToTheProjectRate()
		{
			short[] result = ReferenceData.Resampling(new short[] { 0, 100, 200, 300 }, ReferenceData.WaveFormat.nSamplesPerSec / 2);
			Assert.Equal(8, result.Length);
			// Half-rate input doubles: four samples become eight, with halfway values 50 and 150
			// between neighbours.
			Assert.Equal(new short[] { 0, 50, 100, 150 }, new[] { result[0], result[1], result[2], result[3] });
			Assert.Equal(ReferenceData.WaveFormat.nSamplesPerSec / 2, ReferenceData.GetSampleSize(0.5));
		}
	}
}
