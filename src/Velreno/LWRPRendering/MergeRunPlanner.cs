using UnityEngine;

namespace Velreno.LWRPRendering {
	/// <summary>
	/// Pure planning pass for the shared-run merge draw path. It runs on data the CPU already has --
	/// the per-MESH SharedRunWrapEligible flags and the traversal's bucket order -- and emits runs.
	///
	/// Three run kinds, chosen per run of consecutive eligible single-mesh cels:
	///   - Shared  - every member shared with the same ContentIndexStart/Count and consecutive stable ids.
	///               ONE KStrokePure.DrawShared, all Plain, zero tagged work. Near-zero marginal cost.
	///   - Classic - no member is a brush-split follower. The established straight path.
	///   - Tagged  - runs containing followers, with consecutive stable ids, short enough to afford
	///               32-bit tag plumbing (member << 26 | vertexIndex).
	///
	/// The planner is a bounded dynamic program (see Solve) that partitions each run into those three kinds
	/// and minimizes the estimated draw cost.
	///
	/// Scope: only consecutive eligible cels with the same wrap eligibility merge.
	/// </summary>
	public static class MergeRunPlanner {
		public enum RunKind : byte {
			Classic = 0,
			Shared = 1,
			Tagged = 2,
		}

		public struct Candidate {
			public bool Eligible;
			public bool WrapEligible;
			public bool Shared;
			public bool Follower;
			public int ContentIndexStart;
			public int ContentIndexCount;
			public uint StableId;
		}

		public struct Run {
			public int First;
			public int Count;
			public RunKind Kind;
			public int TaggedIndexCount;
		}

		public struct Settings {
			public int MaxRunLength;
			public int TagBudget;
			public int IndicesPerDraw;
		}

		public const int TagShift = 26;
		public const int TagBits = 32 - TagShift;
		public const uint VertexIndexMask = (1u << TagShift) - 1u;
		/// <summary>(1 &lt;&lt; TagBits), which is what the planner's ceiling compares against.</summary>
		public const int MaxTaggedRunLength = 1 << TagBits;
		public const int MaxTaggedVertexCount = (1 << TagShift) - 1;

		/// <summary>Scratch for one Solve call, grown on demand and reused to avoid per-call allocations.</summary>
		static long[] _score = new long[65];
		static int[] _prev = new int[65];
		static byte[] _kind = new byte[65];
		static long[] _cost = new long[65];
		static int[] _stack = new int[64];

		const byte KindSingle = 255;

		/// <summary>
		/// Partitions every maximal run of eligible cels and appends the result to
		/// <paramref name="theRuns"/>, reallocating it only when it is shorter than
		/// <paramref name="theCount"/>. Returns the run count. Ineligible cels are left for
		/// the caller's existing per-layer path.
		/// </summary>
		public static int Plan(Candidate[] theLayers, int theCount, in Settings theSettings, ref Run[] theRuns, out int theTaggedIndexCount) {
			int aRunCount = 0;
			theTaggedIndexCount = 0;
			if (theRuns == null || theRuns.Length < theCount) {
				theRuns = new Run[System.Math.Max(16, theCount)];
			}

			for (int i = 0; i < theCount; i++) {
				if (!theLayers[i].Eligible) {
					continue;
				}
				// Merge runs are homogeneous in WRAP too: a run never straddles a change of WrapEligible.
				int aStart = i;
				bool aWrapEligible = theLayers[i].WrapEligible;
				while (i + 1 < theCount && theLayers[i + 1].Eligible && theLayers[i + 1].WrapEligible == aWrapEligible) {
					i++;
				}
				int aRunEnd = i + 1;
				// A lone eligible cel is never emitted as a run; it is left to the per-layer path
				// like an ineligible one.
				if (aRunEnd - aStart < 2) {
					continue;
				}
				// Without any remaining tag budget the run is planned without its tagged option up front;
				// if the tagged plan exceeds the budget, it is solved again without it.
				int aRemainingBudget = theSettings.TagBudget - theTaggedIndexCount;
				// Solve leaves its chosen partition in the static scratch arrays, so Emit must run
				// before any other Solve call. The second Solve overwrites the first, so Emit
				// always sees the plan whose tagged total is actually counted.
				long aTagged = Solve(theLayers, aStart, aRunEnd, theSettings, aRemainingBudget > 0);
				// The returned value is the tagged index total of the whole plan. With
				// aRemainingBudget at zero or below, the first solve already excludes Tagged and
				// returns 0, so no re-solve happens.
				if (aTagged > aRemainingBudget) {
					aTagged = Solve(theLayers, aStart, aRunEnd, theSettings, false);
				}
				theTaggedIndexCount += (int)aTagged;
				aRunCount = Emit(aStart, aRunEnd - aStart, theLayers, ref theRuns, aRunCount);
			}

			return aRunCount;
		}

		/// <summary>
		/// Minimizes ESTIMATED DRAW COST by DAG shortest path.
		///
		/// The goal is fewer, longer shared draws. Two facts fix the model:
		///   - Shared costs strictly less than Tagged (no tagged plumbing), so wherever a pure run fits
		///     the ceiling the planner always chooses Shared.
		///   - Tagged is only used under the tag budget, and each tagged run adds its index count to the cost.
		///     Past that it falls back to single cels.
		/// Per-layer benefit never enters the cost: a partial tile is drawn whole either way.
		/// </summary>
		static long Solve(Candidate[] theLayers, int theStart, int theEnd, in Settings theSettings, bool theAllowTagged) {
			int aLength = theEnd - theStart;
			EnsureScratch(aLength + 1);
			int aMaxRun = theSettings.MaxRunLength < 1 ? 1 : theSettings.MaxRunLength;
			// Tagged spans are also capped at MaxTaggedRunLength, because a member number must fit
			// in the TagBits high bits of a tag.
			int aMaxTaggedRun = aMaxRun < MaxTaggedRunLength ? aMaxRun : MaxTaggedRunLength;
			long aDrawCost = theSettings.IndicesPerDraw < 1 ? 1 : theSettings.IndicesPerDraw;
			_score[0] = 0;
			_cost[0] = 0;

			for (int e = 1; e <= aLength; e++) {
				_score[e] = long.MaxValue;
				int aLast = theStart + (e - 1);
				Candidate aHead = theLayers[aLast];
				bool aShared = aHead.Shared;
				bool aHasFollower = aHead.Follower;
				bool aStableIds = true;
				long aCost = 0;
				// Spans are bounded by MaxRunLength. For example, with MaxRunLength 8 and e 3, s
				// runs from 2 down to 0, and with e 20 it stops at 12.
				int aSpanStart = e - aMaxRun < 0 ? 0 : e - aMaxRun;
				for (int s = e - 1; s >= aSpanStart; s--) {
					int aFirst = theStart + s;
					Candidate aLayer = theLayers[aFirst];
					// The span grows leftward from the head cel, so the flags accumulate as s
					// decreases. Stable ids must rise by exactly one from each cel to the next.
					if (s < e - 1) {
						aShared &= aLayer.Shared
							&& aLayer.ContentIndexStart == aHead.ContentIndexStart
							&& aLayer.ContentIndexCount == aHead.ContentIndexCount;
						aHasFollower |= aLayer.Follower;
						aStableIds &= theLayers[aFirst + 1].StableId == aLayer.StableId + 1;
					}
					aCost += aLayer.ContentIndexCount;

					int aSpan = e - s;
					byte aKind;
					long aTaggedCost = 0;
					if (aSpan == 1) {
						aKind = KindSingle;
					} else if (aShared && aStableIds) {
						aKind = (byte)RunKind.Shared;
					} else if (!aHasFollower) {
						aKind = (byte)RunKind.Classic;
					} else if (theAllowTagged && aStableIds && aSpan <= aMaxTaggedRun) {
						aKind = (byte)RunKind.Tagged;
						aTaggedCost = aCost;
					} else {
						// Flags only get worse as the span widens (shared and stable ids can only
						// clear, followers only set). Once no kind fits, no longer span can fit
						// either, so the scan stops.
						break;
					}
					// Skip an unreachable start, but still keep scanning further left for a
					// reachable one.
					if (_score[s] == long.MaxValue) {
						continue;
					}
					// Each draw costs IndicesPerDraw, and Tagged adds its summed index count. With
					// a draw cost of 6, three single cels score 18, while one Shared run of three
					// scores 6.
					long aScore = _score[s] + aDrawCost + aTaggedCost;
					if (aScore < _score[e]) {
						_score[e] = aScore;
						_prev[e] = s;
						_kind[e] = aKind;
						// _cost tracks only tagged indices along the best path, separately from
						// the score, and is what the budget check in Plan reads.
						_cost[e] = _cost[s] + aTaggedCost;
					}
				}
			}
			return _cost[aLength];
		}

		static int Emit(int theStart, int theLength, Candidate[] theLayers, ref Run[] theRuns, int theRunCount) {
			int aStackSize = 0;
			// Walk the predecessor chain backwards from the end, then pop it so that runs come out
			// in layer order.
			for (int e = theLength; e > 0; e = _prev[e]) {
				_stack[aStackSize++] = e;
			}
			for (int i = aStackSize - 1; i >= 0; i--) {
				int e = _stack[i];
				int s = _prev[e];
				// A single-cel step is left to the per-layer path, so it is skipped rather than
				// emitted.
				if (_kind[e] == KindSingle) {
					continue;
				}
				Run aRun = new Run {
					First = theStart + s,
					Count = e - s,
					Kind = (RunKind)_kind[e],
				};
				if (aRun.Kind == RunKind.Tagged) {
					int aIndexTotal = 0;
					for (int j = aRun.First; j < aRun.First + aRun.Count; j++) {
						aIndexTotal += theLayers[j].ContentIndexCount;
					}
					aRun.TaggedIndexCount = aIndexTotal;
				}
				theRuns[theRunCount++] = aRun;
			}
			return theRunCount;
		}

		/// <summary>
		/// Doubling from the current length keeps all five arrays the same size. _stack needs one
		/// entry per step, and there are at most aLength steps.
		/// </summary>
		static void EnsureScratch(int theSize) {
			if (_score.Length >= theSize) {
				return;
			}
			int aGrownSize = _score.Length;
			while (aGrownSize < theSize) {
				aGrownSize *= 2;
			}
			_score = new long[aGrownSize];
			_prev = new int[aGrownSize];
			_kind = new byte[aGrownSize];
			_cost = new long[aGrownSize];
			_stack = new int[aGrownSize];
		}

		/// <summary>
		/// The low TagShift bits carry the vertex index, masked so it cannot spill into the member
		/// bits. The member is shifted into the top TagBits. Member 1 with vertex 5 gives 67108869.
		/// </summary>
		public static int Tag(int theVertexIndex, int theMember) {
			return (theMember << TagShift) | (theVertexIndex & MaxTaggedVertexCount);
		}
	}
}
