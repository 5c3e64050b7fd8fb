/*
 * Coroutine that samples every frame for a set number of real seconds and reports frame timing.
 * Each frame records elapsed time, frame milliseconds, main-thread time minus the wait for
 * present, gen-0 collections since start, heap size and whether the action predicate holds.
 * Afterwards it writes every sample as a CSV in the evidence folder and logs one line summarizing
 * all frames, frames while the action was active and frames after it ended, plus heap growth per
 * frame and a list of spikes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JiraiyaMod
{
    public static partial class Playtest
    {
        /// <summary>
        /// active may be null, in which case every sample counts as idle and only the all block is
        /// reported.
        /// </summary>
        static IEnumerator Window10(string tag, float seconds, Func<bool> active)
        {
            GameObject probe = new GameObject("Pass10 frame probe");
            FrameProbe cpu = probe.AddComponent<FrameProbe>();
            probe.AddComponent<FrameProbeEnd>().Begin = cpu;
            Unity.Profiling.ProfilerRecorder main = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Any, "Main Thread");
            Unity.Profiling.ProfilerRecorder gpuWait = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Any, "Gfx.WaitForPresentOnGfxThread");
            List<float> frames = new List<float>();
            List<float> times = new List<float>();
            List<float> busy = new List<float>();
            List<int> gen0 = new List<int>();
            List<long> heap = new List<long>();
            List<bool> actions = new List<bool>();
            // Stays -1 until the first sample where the action is off after having been on.
            float end = -1f;
            float start = Time.realtimeSinceStartup;
            int collections = GC.CollectionCount(0);
            // Yields before the loop so the frame that created the probe and recorders is not
            // sampled.
            yield return null;
            bool seen = false;
            while (Time.realtimeSinceStartup - start < seconds)
            {
                yield return null;
                times.Add(Time.realtimeSinceStartup - start);
                frames.Add(Time.unscaledDeltaTime * 1000f);
                // Recorder values are nanoseconds, so multiplying by 0.000001 gives milliseconds;
                // -1 marks a frame with no valid reading and is filtered out in Block.
                busy.Add(main.Valid && gpuWait.Valid && main.Count > 0 ? (main.LastValue - (gpuWait.Count > 0 ? gpuWait.LastValue : 0L)) * 0.000001f : -1f);
                gen0.Add(GC.CollectionCount(0) - collections);
                heap.Add(GC.GetTotalMemory(false));
                bool action = active != null && active();
                actions.Add(action);
                if (action) seen = true;
                else if (seen && end < 0f) end = times.Last();
            }
            main.Dispose();
            gpuWait.Dispose();
            UnityEngine.Object.Destroy(probe);
            long allocation = 0;
            // Sums only positive steps in heap size, so a collection that shrinks the heap does
            // not cancel earlier growth.
            for (int i = 1; i < heap.Count; i++)
            {
                long delta = heap[i] - heap[i - 1];
                // Mono heap growth is allocation demand plus garbage awaiting collection.
                if (delta > 0) allocation += delta;
            }
            var csv = new StringBuilder("t,ms,busy,gc0,heapKB,active\n");
            for (int i = 0; i < times.Count; i++) csv.Append(times[i].ToString("F4")).Append(',').Append(frames[i].ToString("F3")).Append(',').Append(busy[i].ToString("F3")).Append(',').Append(gen0[i]).Append(',').Append(heap[i] / 1024L).Append(',').Append(actions[i] ? 1 : 0).Append('\n');
            File.WriteAllText(Path.Combine(evidence, "perf_" + tag + ".csv"), csv.ToString());
            float median = Median10(frames);
            IEnumerable<int> all = Enumerable.Range(0, frames.Count);
            string report = "PERF10 " + tag + " focused=" + Application.isFocused + " median=" + median.ToString("F2") + Block("all", all);
            // The post block covers idle frames at or after the moment the action first ended.
            if (active != null) { report += Block("active", all.Where(i => actions[i])); if (end >= 0f) report += Block("post", all.Where(i => !actions[i] && times[i] >= end)) + " endAt=" + end.ToString("F2"); }
            // A spike is a frame longer than twice the median and over 20 ms; the log lists at
            // most 12 of them.
            var spikes = all.Where(i => frames[i] > median * 2f && frames[i] > 20f).Select(i => (times[i] + ":" + frames[i].ToString("F1") + "/" + busy[i].ToString("F1") + (actions[i] ? " action" : " idle") + " heapKB=" + (heap[i] / 1024)) + (i > 0 ? " gcDelta=" + (gen0[i] - gen0[i - 1]) : "")).ToList();
            report += " | gc0=" + (gen0.Count > 0 ? gen0[gen0.Count - 1] : 0) + " allocKBperFrame=" + (frames.Count > 0 ? allocation / 1024f / frames.Count : 0f).ToString("F1") + " spikes>2xMed=" + spikes.Count + " [" + string.Join(" ", spikes.Take(12)) + "]";
            Log(report);
            // One block of frames: count, mean, p95 and worst frame time, and the median busy time.
            string Block(string label, IEnumerable<int> idx)
            {
                var f = idx.Select(k => frames[k]).OrderBy(x => x).ToList(); var b = idx.Select(k => busy[k]).Where(x => x >= 0f).ToList();
                // p95 takes the sorted frame at index round(0.95 × (n − 1)): with 100 frames that
                // is index 94; an empty block reports zeros.
                return " | " + label + " n=" + f.Count + " avg=" + (f.Count > 0 ? f.Average() : 0f).ToString("F2") + " p95=" + (f.Count > 0 ? f[Mathf.RoundToInt(.95f * (f.Count - 1))] : 0f).ToString("F2") + " max=" + (f.Count > 0 ? f[f.Count - 1] : 0f).ToString("F2") + " busyMed=" + Median10(b).ToString("F2");
            }
        }
    }
}
