/*
 * Holds the state shared by the sample-grabber callbacks: a target time, a completion flag, an
 * overshoot value, a sorted list of recorded overshoots, and a SampleComplete event. Setting
 * SampleingTime clears the flag and sets Over to −1. Derived samplers report results through
 * Complete, SetOverTime and OnSampleComplete.
 */
using System;
using System.Threading;

using System.Collections.Generic;
using System.Linq;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// ISampleGrabberの補助を行います
	/// </summary>
	internal class SamplerBase
	{
		private bool complete;
		private double time;
		private double over;
		private List<double> overList;

		/// <summary>
		/// 初期化
		/// </summary>
		protected SamplerBase()
		{
			// Starts with 0.0, so NearTime searches only once a positive overshoot has been added.
			this.overList = new List<double>();
			this.overList.Add(0.0);
		}

		EventHandler sampleComplete;
		/// <summary>
		/// サンプルが完了した時に呼ばれる
		/// </summary>
		public event EventHandler SampleComplete
		{
			// Combines the handler into a new delegate and retries with CompareExchange whenever
			// another thread replaced the field in between.
			add
			{
				EventHandler sam = this.sampleComplete;

				EventHandler com;
				do
				{
					com = sam;

					EventHandler tmp = (EventHandler)EventHandler.Combine(com, value);

					sam = Interlocked.CompareExchange<EventHandler>(ref this.sampleComplete, tmp, com);
				}
				while (!Object.ReferenceEquals(sam, com));
			}
			remove
			{
				EventHandler sam = this.sampleComplete;

				EventHandler com;
				do
				{
					com = sam;

					EventHandler tmp = (EventHandler)EventHandler.Remove(com, value);

					sam = Interlocked.CompareExchange<EventHandler>(ref this.sampleComplete, tmp, com);
				}
				while (!Object.ReferenceEquals(sam, com));
			}
		}

		/// <summary>
		/// サンプリングする時間
		/// </summary>
		public double SampleingTime
		{
			get { return this.time; }
			set
			{
				this.time = value;
				
				this.complete	= false;
				// −1 means no overshoot yet, so loops testing Over > 0 stop unless a new positive
				// value is reported.
				this.over		= -1.0;
			}
		}

		/// <summary>
		/// 超過時間
		/// </summary>
		public double Over
		{
			get { return this.over; }
		}

		/// <summary>
		/// サンプルが正しく取得できたかどうか
		/// </summary>
		public bool Complete
		{
			get { return this.complete; }
			protected set { this.complete = value; }
		}

		/// <summary>
		/// 登録された超過時間のうち、条件に合う最後のものを返す
		/// </summary>
		/// <param name="time">時間</param>
		/// <param name="prevTime">前回の時間</param>
		/// <returns>該当する超過時間</returns>
		public double NearTime(double time, double prevTime)
		{
			if (this.overList.Count > 1)
			{
				// Returns the largest recorded value that is ≤ time and < prevTime, since the list
				// is sorted, or 0.0 when none match. For {0, 1.5, 3.2} with time 4 and prevTime 3,
				// it gives 1.5.
				double var = this.overList.FindLast(delegate(double x)
				{
					return (time >= x) && (x < prevTime);
				});

				return var;
			}

			return time;
		}

		/// <summary>
		/// 超過時間を登録
		/// </summary>
		/// <param name="overTime">超過時間</param>
		protected void SetOverTime(double overTime)
		{
			// Zero or negative values are ignored. A duplicate updates Over but is not added to
			// the list again.
			if (overTime > 0.0)
			{
				this.over = overTime;

				if (!this.overList.Contains(overTime))
				{
					this.overList.Add(overTime);
					this.overList.Sort();
				}
			}
		}

		/// <summary>
		/// サンプル完了時に呼び出す
		/// </summary>
		protected void OnSampleComplete()
		{
			if (this.sampleComplete != null)
			{
				this.sampleComplete(this, EventArgs.Empty);
			}
		}
	}
}
