/*
 * Breadth-first search over the fill levels of a set of glasses, in which each State holds the
 * fills and a pour count and step builds the next states. solve first marks the levels that need
 * no work (zero, each capacity and its multiples), then expands Fill, Dump and Pour moves and
 * marks each level it meets as measured. A state counts as finished once every level is measured
 * or it reaches maxMoves pours. solve reports the smallest pour count among finished states, the
 * fills of a chosen state and a target level.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

class AlchemistsSolver {
	class State {
		public int stepCount;
		
		public StepOp[] steps;
		public int[] fills;

		private int _hash = 0;

		public override int GetHashCode() {
			this._hash = 0;

			// Each glass gets 32/(n+1) bits, so with three glasses that is 8 bits, and the fills
			// land at shifts 0, 8 and 16.
			int glassBits = 32 / (this.fills.Length + 1);
			int totalBits = 0;

			foreach (int v in fills) {
				this._hash |= v << (totalBits & 31);
				totalBits += glassBits;
			}

			return this._hash;
		}

		public State step(Operation op, int glass1, int fill1, int? glass2, int? fill2, bool history = false) {
			State newState = new State();

			newState.fills = new int[this.fills.Length];
			// The step history is copied and extended only when history is true; otherwise steps
			// stays null.
			newState.steps = history ? new StepOp[this.steps.Length + 1] : null;
			// Only pours add to stepCount, so Fill and Dump moves are free.
			newState.stepCount = this.stepCount + ((op == Operation.Pour) ? 1 : 0);

			this.fills.CopyTo(newState.fills, 0);
			
			if (history) {
				this.steps.CopyTo(newState.steps, 0);
			}

			newState.fills[glass1] = fill1;
			if (glass2.HasValue) {
				newState.fills[glass2.Value] = fill2.Value;
			}

			if (history) {
				newState.steps[newState.steps.Length - 1] = new StepOp() {
					op = op,
					fill1 = fill1,
					fill2 = fill2,
					dest1 = glass1,
					dest2 = glass2
				};
			}

			this._hash = 0;

			int glassBits = 32 / (this.fills.Length + 1);
			int totalBits = 0;

			foreach (int v in fills) {
				this._hash |= v << (totalBits & 31);
				totalBits += glassBits;
			}

			return newState;
		}
	}
	
	enum Operation {
		Fill = 1,
		Pour = 2,
		Dump = 3,
	}

	class StepOp : IEquatable<StepOp> {
		public Operation op;
		public int dest1;
		public int fill1;
		public int? dest2;
		public int? fill2;

		/// <summary>
		/// Two nullable fields match only when both have a value or both lack one, and their values
		/// are equal.
		/// </summary>
		public bool Equals(StepOp other) {
			return op == other.op 
				&& dest1 == other.dest1 && fill1 == other.fill1 
				&& (dest2 ?? 0) == (other.dest2 ?? 0) && dest2.HasValue == other.dest2.HasValue
				&& (fill2 ?? 0) == (other.fill2 ?? 0) && fill2.HasValue == other.fill2.HasValue;
		}

		public override int GetHashCode() {
			return (fill1 << 24) | (fill2.HasValue ? fill2.Value << 16 : 0) | (dest1 << 12) | (dest2.HasValue ? dest2.Value << 8 : 0) | ((int)op);
		}
	}

	public static int solve(int maxMoves, int[] glasses, out int[] solution, out int target) {
		solution = new int[glasses.Length];

		Queue <State> queue = new Queue<State>();
		State initState = new State(){
			fills = new int[glasses.Length],
			steps = new StepOp[0]
		};

		queue.Enqueue(initState);

		// Holds packed state hashes, so a state whose packed value has already been seen is
		// skipped instead of being expanded again.
		HashSet<int> tried = new HashSet<int>();

		int solutionCount = 0;

		int minStepCount = Int32.MaxValue;
		int maxStepCount = Int32.MinValue;

		bool[] measured = new bool[Mathf.Max(glasses) + 1];

		foreach (int glass in glasses) {
			measured[glass] = true;
		}

		measured[0] = true;
		
		// A level that is a multiple of some capacity counts as measured; for glasses {5, 3},
		// levels 1, 2 and 4 are still unmeasured.
		for (int i = 0; i < measured.Length; i++) {
			if (measured[i]) { continue; }

			foreach (int glass in glasses) {
				if (i % glass == 0)
				{
					measured[i] = true;
				}
			}
		}

		int measuredLevel = -1;
		target = measuredLevel;
		
		while (queue.Count > 0) {
			State state = queue.Dequeue();

			bool allMeasured = true;

			// allMeasured ends true only when every level from 1 upward is measured; the loop also
			// stops at the first unmeasured level held by a glass and records it.
			for (int i = 1; i < measured.Length; i++) {
				allMeasured &= measured[i];
				if (!measured[i] && Array.IndexOf(state.fills, i) != -1) {
					measuredLevel = i;
					break;
				}
			}

			// A maxMoves of zero or less turns off the pour limit.
			if (allMeasured || (maxMoves > 0 && state.stepCount == maxMoves)) {
				solutionCount++;

				bool allEmpty = true;

				foreach (int fill in state.fills) {
					if (!measured[fill]) {
						target = fill;
					}

					allEmpty &= measured[fill];
				}

				if (!allEmpty) {
					state.fills.CopyTo(solution, 0);
				}

				if (allMeasured) {
					target = measuredLevel;
				} else if (target == -1 && measuredLevel != -1 && measured[measuredLevel]) {
					target = measuredLevel;

					minStepCount = maxStepCount;
				}

				minStepCount = Mathf.Min(state.stepCount, minStepCount);
			} else {
				int hash = state.GetHashCode();
				if (tried.Contains(hash)) {
					continue;
				}
				tried.Add(hash);

				for (int i = 0; i < glasses.Length; i++) {
					int fill = state.fills[i];
					int glass = glasses[i];

					if (fill < glass) {
						queue.Enqueue(state.step(Operation.Fill, i, glass, null, null));
					}

					if (fill > 0) {
						queue.Enqueue(state.step(Operation.Dump, i, 0, null, null));
					}

					for (int j = 0; j < glasses.Length; j++) {
						if (j == i) { continue;}

						int fill2 = state.fills[j];
						int glass2 = glasses[j];

						// Moves as much as fits: pouring 5 into a glass of capacity 3 that holds 1
						// moves 2, leaving 3 and 3.
						int fillDelta = Mathf.Min(fill, glass2 - fill2);

						if (fillDelta == 0) { continue; }

						queue.Enqueue(state.step(Operation.Pour, i, fill - fillDelta, j, fill2 + fillDelta));
					}

					// Levels met during expansion become measured, which lets later states meet
					// the allMeasured condition.
					if (!measured[fill]) {
						measuredLevel = fill;
					}

					measured[fill] = true;
				}

				if (solutionCount == 0) {
					state.fills.CopyTo(solution, 0);
				}

				maxStepCount = Mathf.Max(maxStepCount, state.stepCount);
			}
		}

		// Returns -1 when no state finished; otherwise it returns minStepCount.
		return solutionCount > 0 ? minStepCount : -1;
	}
}
