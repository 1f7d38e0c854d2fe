/*
 * Runs in-app performance and screenshot regression tests from a persistent singleton component,
 * using coroutines. A single run closes the debug menu, sets the canvas to 1920 wide at 16:9 when
 * visual testing is on, and waits for the scene to settle. It then captures the viewport camera,
 * compares the capture pixel by pixel with a stored PNG reference (creating one if none loads),
 * and samples per-frame delta times for a set duration. The visual and performance data are merged
 * into one TestResult, appended to a per-day CSV under the persistent data path, and printed as a
 * table in the log. A deck run does the same for each item of a named deck in Animation and then
 * Paint mode, clearing the scene and loading the item before each pass. A shared running flag
 * stops the two test entry points from overlapping, and saved canvas settings are put back when a
 * run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;

public class TTSimpleTest : MonoBehaviour {
	private static TTSimpleTest _instance;
	/// <summary>
	/// Returns the live instance, creating a new GameObject with this component when none exists.
	/// AddComponent runs Awake immediately, and Awake records the instance, so the assignment here
	/// stores the same object again. OnDestroy clears the field, so any access after the object is
	/// destroyed builds a fresh instance instead of returning a dead reference.
	/// </summary>
	public static TTSimpleTest Instance {
		get {
			if (_instance == null) {
				GameObject go = new GameObject("TTSimpleTest");
				_instance = go.AddComponent<TTSimpleTest>();
				DontDestroyOnLoad(go);
			}
			return _instance;
		}
	}

	// Test state
    private bool itsIsTestRunning = false;
    /// <summary>
    /// Holds the handle from the most recent RunTest so that the next RunTest can stop it. It is
    /// never reset to null. Coroutines started by the deck run and by the reference updates are not
    /// stored here.
    /// </summary>
    private Coroutine itsCurrentTestCoroutine;
    private string itsCurrentStatus = "Ready";
    /// <summary>
    /// Feeds ShowTestSummary. A single run replaces the contents with its one result. A deck run
    /// clears the list once and then appends one entry per item and mode.
    /// </summary>
    private List<TestResult> itsCurrentTestResults = new List<TestResult>();
    
    // Cached references - lazy loaded
    private TTData itsData;
    /// <summary>
    /// These component references are filled by EnsureCachedReferences, which fetches each one only
    /// while it compares equal to null. A reference is kept once found and fetched again if Unity
    /// has destroyed that object.
    /// </summary>
    private TTSceneGraph itsSceneGraph;
    private TTFileIO itsFileIO;
    private TTDataStore itsDataStore;
    private TTDeckList itsDeckList;
    private TTGuiLayerArea itsLayerArea;
    private TTGuiMenuManager itsMenuManager;
    /// <summary>
    /// Looked up through Locator on every read instead of being cached, so CaptureScreenshot
    /// performs a fresh resolve each time it touches the camera manager.
    /// </summary>
    private ISceneGraphCameraManager itsSceneGraphCameraManager {
	    get {
		    return Locator.Resolve<ISceneGraphCameraManager>();
	    }
    }
    
    // Service references - lazy loaded
    private ISceneGraphColorManager itsColorManager {
	    get {
		    return Locator.Resolve<ISceneGraphColorManager>();
	    }
    }

    /// <summary>
    /// Resolved on each read, so ClearAnimations resolves it once for its null check and again for
    /// the clear call.
    /// </summary>
    private IAnimationRecorder itsAnimationManager {
	    get {
		    return Locator.Resolve<IAnimationRecorder>();
	    }
    }
    
    // Visual testing
    private bool itsVisualTestingEnabled = true; // Enable/disable visual comparison
    /// <summary>
    /// Compared against the fraction of matching pixels (0 to 1) in CompareImages. The match value
    /// passed to callers and written to the CSV is that fraction times 100.
    /// </summary>
    private float itsVisualMatchThreshold = 0.95f; // Minimum 95% match required
    private string itsLastDiffImagePath = null;
    /// <summary>
    /// Applied to red, green and blue separately in PixelsMatch; alpha is not compared.
    /// SetColorTolerance keeps the value within 0 to 255.
    /// </summary>
    private int itsColorTolerance = 10; // Allow 10 RGB points of variation per channel
    
    // Canvas resolution constants for testing
    private const int STANDARD_CANVAS_WIDTH = 1920;
    /// <summary>
    /// 1920 divided by this aspect gives the height of 1080 that SetStandardCanvasResolution logs.
    /// </summary>
    private const float STANDARD_CANVAS_ASPECT = 1.7777778f; // 16:9
    /// <summary>
    /// Written by SetStandardCanvasResolution and read by RestoreCanvasResolution. While the width
    /// is still 0, no capture has happened and a restore does nothing. The values are not cleared
    /// after a restore, so a later restore without a new capture applies the same settings again.
    /// </summary>
    private int itsOriginalCanvasWidth;
    private float itsOriginalCanvasAspect;
    
    // Main entry point: Run a single test
    public void RunTest(string testName, float duration = 10f) {
        // Refuses to start while a single or deck test holds the running flag. The cached
        // references are refreshed before the coroutine starts because the coroutine and the
        // measurement code read those fields instead of fetching them.
        if (itsIsTestRunning) {
            Debug.LogWarning("[TEST] Test already in progress. Please wait.");
            return;
        }
        
        EnsureCachedReferences();
        
        if (itsCurrentTestCoroutine != null)
            StopCoroutine(itsCurrentTestCoroutine);
        
        itsCurrentTestCoroutine = StartCoroutine(RunTestCoroutine(testName, duration));
    }
    
    // For UI binding - get current status
    public string GetStatus() {
        return itsCurrentStatus;
    }
    
    // Clear all test data (results and visual test images)
    public static void ClearTestData() {
        // Deletes the whole results folder, including the CSV files and the saved visual and diff
        // images, then recreates it empty. Reference images are kept in the separate
        // TestReferences folder and are not affected. GetTestResultsPath creates the folder if it
        // is missing, so the existence check normally passes. The in-memory list is cleared only
        // after the disk work succeeds and only if an instance already exists; Instance is not
        // used, so no object is created.
        string testResultsPath = GetTestResultsPath();
        
        if (Directory.Exists(testResultsPath)) {
            try {
                // Delete the entire TestResults directory
                Directory.Delete(testResultsPath, true);
                // Recreate the empty directory
                Directory.CreateDirectory(testResultsPath);
                Debug.Log($"[TEST] Cleared test data at: {testResultsPath}");
                
                // Also clear the in-memory results
                if (_instance != null) {
                    _instance.itsCurrentTestResults.Clear();
                }
            } catch (Exception ex) {
                Debug.LogError($"[TEST] Failed to clear test data: {ex.Message}");
            }
        }
    }
    
    // Visual testing methods
    public void SetVisualTestingEnabled(bool enabled) {
        itsVisualTestingEnabled = enabled;
        Debug.Log($"[TEST] Visual testing {(enabled ? "enabled" : "disabled")}");
    }
    
    public bool IsVisualTestingEnabled() {
        return itsVisualTestingEnabled;
    }
    
    // Update reference image for current test scene
    public void UpdateCurrentSceneReference() {
        EnsureCachedReferences();
        // Saves the current viewport under the fixed name current_scene. A later RunTest called
        // with that same test name is compared against this image.
        StartCoroutine(UpdateReferenceCoroutine("current_scene"));
    }
    
    // Update all reference images
    public void UpdateAllReferences() {
        EnsureCachedReferences();
        // This does not check or set the running flag. UpdateAllReferencesCoroutine walks the
        // default deck in both modes.
        StartCoroutine(UpdateAllReferencesCoroutine());
    }
    
    // Get the path to the last generated diff image
    public string GetLastDiffImagePath() {
        // Set only when a diff image is written successfully, and left unchanged by passing runs,
        // so it can point to a diff from an earlier test.
        return itsLastDiffImagePath;
    }
    
    // Set the visual match threshold
    public void SetVisualMatchThreshold(float threshold) {
        // Expects a fraction, so 0.95 means 95% of pixels must match. Values outside 0 to 1 are
        // clamped: passing 95 becomes 1.0, and then every pixel must match within the color
        // tolerance.
        itsVisualMatchThreshold = Mathf.Clamp01(threshold);
        Debug.Log($"[TEST] Visual match threshold set to {itsVisualMatchThreshold * 100f:F1}%");
    }
    
    // Get the current visual match threshold
    public float GetVisualMatchThreshold() {
        return itsVisualMatchThreshold;
    }
    
    // Set color tolerance for pixel comparison
    public void SetColorTolerance(int tolerance) {
        // Channel differences between Color32 values cannot exceed 255, which is the reason for
        // the upper bound. A value of 0 requires identical channels.
        itsColorTolerance = Mathf.Clamp(tolerance, 0, 255);
        Debug.Log($"[TEST] Color tolerance set to {itsColorTolerance}");
    }
    
    // Get current color tolerance
    public int GetColorTolerance() {
        return itsColorTolerance;
    }
    
    // Set standardized canvas resolution for testing
    private void SetStandardCanvasResolution() {
        // Save original values
        itsOriginalCanvasWidth = TTGlobals.GetSettingCanvasResolution();
        // Both original settings are read before either setting is overwritten; reversing this
        // order would lose the originals. Each coroutine that calls this method calls
        // RestoreCanvasResolution on each of its normal exit paths after the call.
        itsOriginalCanvasAspect = TTGlobals.GetSettingCanvasAspect();
        
        // Set test resolution
        Debug.Log($"[TEST] Setting standard canvas resolution: {TTSimpleTest.STANDARD_CANVAS_WIDTH}x{TTSimpleTest.STANDARD_CANVAS_WIDTH / TTSimpleTest.STANDARD_CANVAS_ASPECT:F0} (was {itsOriginalCanvasWidth}x{itsOriginalCanvasWidth / itsOriginalCanvasAspect:F0})");
        
        // Set canvas resolution and aspect ratio
        TTGlobals.SetSettingCanvasResolution(TTSimpleTest.STANDARD_CANVAS_WIDTH);
        TTGlobals.SetSettingCanvasAspect(TTSimpleTest.STANDARD_CANVAS_ASPECT);
    }
    
    // Restore original canvas resolution
    private void RestoreCanvasResolution() {
        if (itsOriginalCanvasWidth > 0) {
            Debug.Log($"[TEST] Restoring original canvas resolution: {itsOriginalCanvasWidth}x{itsOriginalCanvasWidth / itsOriginalCanvasAspect:F0}");
            
            // Restore the original values
            TTGlobals.SetSettingCanvasResolution(itsOriginalCanvasWidth);
            TTGlobals.SetSettingCanvasAspect(itsOriginalCanvasAspect);
        }
    }
    
    /// <summary>
    /// Runs one test in order: close the debug menu, switch to the standard canvas and wait 0.5 s,
    /// wait 2 s more, run the visual check, then measure performance. Each nested coroutine reports
    /// through a callback that writes into the captured local result. hasResult records whether the
    /// measurement delivered a result before the CSV and summary steps run.
    /// </summary>
    IEnumerator RunTestCoroutine(string testName, float duration) {
        itsIsTestRunning = true;
        itsCurrentStatus = $"Running '{testName}' for {duration}s...";
        
        // Prepare for testing
        PrepareForTesting();
        
        Debug.Log("[TEST] ========== STARTING PERFORMANCE TEST ==========");
        Debug.Log($"[TEST] Test Name: {testName}");
        Debug.Log($"[TEST] Duration: {duration} seconds");
        Debug.Log("[TEST] Preparing scene...");
        
        // Set up standardized canvas resolution if visual testing is enabled
        if (itsVisualTestingEnabled) {
            SetStandardCanvasResolution();
            yield return new WaitForSeconds(0.5f); // Let resolution change take effect
        }
        
        // Wait for scene to be fully loaded
        yield return new WaitForSeconds(2f);
        Debug.Log("[TEST] Scene stabilized");
        
        // TestResult is a struct. The lambdas below capture this local variable itself, not a
        // copy, so their assignments reach the same value that is later saved.
        TestResult result = new TestResult();
        
        // Run visual test FIRST (before performance measurement)
        // This ensures no animations are running during screenshot capture
        if (itsVisualTestingEnabled) {
            Debug.Log("[TEST] Running visual comparison (before performance test)...");
            bool visualTestCompleted = false;
            
            // Yielding the nested IEnumerator makes Unity run it as a sub-coroutine and resume
            // here only after it ends. By the next line the callback has already fired, if it was
            // going to fire at all.
            yield return RunVisualTest(testName, (passed, matchPercent) => {
                result.visualTestRun = true;
                result.visualTestPassed = passed;
                result.visualMatchPercentage = matchPercent;
                visualTestCompleted = true;
            });
            
            if (visualTestCompleted) {
                Debug.Log($"[TEST] Visual test {(result.visualTestPassed ? "PASSED" : "FAILED")} ({result.visualMatchPercentage:F1}% match)");
            }
        }
        
        // Now run performance test (this may trigger animations)
        Debug.Log("[TEST] Beginning performance measurement...");
        bool hasResult = false;
        // Measures for the requested duration, reported as item 1 of 1, which selects the shorter
        // progress log format. The merge copies only performance fields, so the visual fields set
        // above are kept.
        yield return MeasurePerformanceWithProgress(testName, duration, 
            r => { 
                // Merge performance results with visual test results
                MergePerformanceResults(ref result, r);
                hasResult = true; 
            }, 
            1, // Current item
            1  // Total items
        );
        
        if (hasResult) {
            // Save and display
            SaveResultsToCSV(result);
            
            // Keep only the latest result
            itsCurrentTestResults.Clear();
            itsCurrentTestResults.Add(result);
            
            // With an average of 16.66 ms this reads "Complete: 16.7ms avg".
            itsCurrentStatus = $"Complete: {result.avgFrameTime:F1}ms avg";
            Debug.Log($"[TEST] Test complete: Average frame time = {result.avgFrameTime:F1}ms, Average FPS = {result.avgFPS:F1}");
            
            // Log visual test results if available
            if (result.visualTestRun) {
                Debug.Log($"[TEST] Visual test: {(result.visualTestPassed ? "PASSED" : "FAILED")} ({result.visualMatchPercentage:F1}% match)");
            }
        } else {
            itsCurrentStatus = "Test failed - no results collected";
            Debug.LogError("[TEST] Test failed - no results collected");
        }
        
        Debug.Log($"[TEST] Results saved to: {GetTestResultsPath()}");
        ShowTestSummary();
        
        // Restore original canvas resolution
        if (itsVisualTestingEnabled) {
            RestoreCanvasResolution();
        }
        // Cleared last, after the canvas restore, so a new test cannot start before the original
        // resolution is back.
        itsIsTestRunning = false;
    }
    
    // Run test for all items in a deck
    public void TestAllDeckItems(string deckName = "Velreno Testing") {
        // The deck name is matched exactly and with case sensitivity by FindDeckByName. The
        // default applies only when no name is passed.
        if (itsIsTestRunning) {
            Debug.LogWarning("[TEST] Test already running!");
            return;
        }
        
        EnsureCachedReferences();
        StartCoroutine(TestDeckItemsSequentially(deckName));
    }

    /// <summary>
    /// Runs the deck suite. It checks TTData, the deck list, the named deck and its items, then
    /// runs an Animation pass and a Paint pass for each item. Each pass clears the scene, sets the
    /// mode, loads and times the item, deselects, waits, runs the visual check under
    /// deck_&lt;id&gt;_&lt;mode&gt;, and measures performance for a fixed 10 s. Each pass waits at
    /// least 14 s (0.5 + 0.5 + 2 + 10 + 1) and each item adds 1 s, so 3 items take about 87 s of
    /// waiting before any load or capture time.
    /// </summary>
    IEnumerator TestDeckItemsSequentially(string deckName) {
        itsIsTestRunning = true;
        itsCurrentStatus = $"Finding deck '{deckName}'...";
        
        // Find the deck
        if (itsData == null) {
            Debug.LogError("[TEST] Could not find TTData!");
            itsCurrentStatus = "Failed: No TTData";
            itsIsTestRunning = false;
            yield break;
        }
        
        PrepareForTesting();
        
        Debug.Log("[TEST] ========== STARTING DECK AUTOMATION TEST ==========");
        Debug.Log($"[TEST] Target Deck: '{deckName}'");
        Debug.Log("[TEST] Phase: Searching for deck...");
        
        // Set standardized canvas resolution if visual testing is enabled
        if (itsVisualTestingEnabled) {
            SetStandardCanvasResolution();
            yield return new WaitForSeconds(0.5f); // Let resolution change take effect
        }
        
        if (itsDeckList == null) {
            Debug.LogError("[TEST] Could not find TTDeckList!");
            itsCurrentStatus = "Failed: No deck list";
            if (itsVisualTestingEnabled) {
                RestoreCanvasResolution();
            }
            itsIsTestRunning = false;
            yield break;
        }
        
        // Find the specific deck
        TTDeck targetDeck = FindDeckByName(itsDeckList, deckName);
        if (targetDeck == null) {
            Debug.LogError($"[TEST] Could not find deck '{deckName}'!");
            itsCurrentStatus = $"Failed: Deck '{deckName}' not found";
            if (itsVisualTestingEnabled) {
                RestoreCanvasResolution();
            }
            itsIsTestRunning = false;
            yield break;
        }
        
        // Get the deck items
        List<TTDeckItem> deckItems = targetDeck.GetDeckItems();
        // A null item list and an empty one are handled the same way: both end the run with the
        // canvas restored and the flag cleared.
        if (deckItems == null || deckItems.Count == 0) {
            Debug.LogError($"[TEST] Deck '{deckName}' has no items!");
            itsCurrentStatus = "Failed: No deck items";
            if (itsVisualTestingEnabled) {
                RestoreCanvasResolution();
            }
            itsIsTestRunning = false;
            yield break;
        }
        
        Debug.Log($"[TEST] Starting tests for {deckItems.Count} items in deck '{deckName}' (testing both Animation and Paint modes)");
        
        // Clear previous results
        itsCurrentTestResults.Clear();
        
        int currentItem = 0;
        
        // Modes to test each item in
        var modes = new[] {
            new {Mode = TTData.eGuiMode.eAnimation, Name = "Animation"},
            new {Mode = TTData.eGuiMode.ePaint, Name = "Paint"}
        };
        // Two passes per item, so 4 items give 8 tests, and currentTest counts from 1 to 8 across
        // both loops.
        int totalTests = deckItems.Count * modes.Length;
        int currentTest = 0;
        
        // Test each deck item in both Animation and Paint modes
        foreach (TTDeckItem deckItem in deckItems) {
            currentItem++;
            Debug.Log($"[TEST] ========== Testing Item {currentItem} of {deckItems.Count} ==========");
            Debug.Log($"[TEST] Deck Item ID: {deckItem.itsID}");
            
            // Test in both Animation and Paint modes
            foreach (var modeInfo in modes) {
                TestResult result = new TestResult();
                currentTest++;
                itsCurrentStatus = $"Testing item {currentItem}/{deckItems.Count} in {modeInfo.Name} mode...";
                
                // The share of tests finished before this one. With 8 tests, test 5 logs (5 - 1) /
                // 8 = 50.0%.
                float overallProgress = (float)(currentTest - 1) / totalTests;
                Debug.Log($"[TEST] --- Testing in {modeInfo.Name} Mode (Test {currentTest}/{totalTests}) ---");
                Debug.Log($"[TEST] Overall Progress: {overallProgress * 100:F1}%");
                
                // Clear current scene
                Debug.Log("[TEST] Phase: Clearing scene...");
                // Runs synchronously; the half-second wait that follows separates it from the mode
                // change.
                ClearCurrentScene();
                yield return new WaitForSeconds(0.5f);
                
                // Set GUI mode
                Debug.Log($"[TEST] Phase: Setting {modeInfo.Name} mode...");
                // When the GUI is already in the target mode, it is moved to the other mode first.
                // The call below then always changes the mode instead of repeating the current
                // one.
                if (itsData.GetGuiMode() == modeInfo.Mode) {
                    // Switch to a different mode first
                    TTData.eGuiMode otherMode = modeInfo.Mode == TTData.eGuiMode.ePaint ? TTData.eGuiMode.eAnimation : TTData.eGuiMode.ePaint;
                    itsData.SetGuiMode(otherMode);
                    yield return new WaitForSeconds(0.1f);
                }
                
                // Paint mode goes through the layer area's SwitchToPaintMode when that object was
                // found. Animation mode, and Paint mode without a layer area, use SetGuiMode
                // directly. The color coding colors are refreshed after either path.
                if (modeInfo.Mode == TTData.eGuiMode.ePaint && itsLayerArea != null) {
                    itsLayerArea.SwitchToPaintMode();
                } else {
                    itsData.SetGuiMode(modeInfo.Mode);
                }
                itsColorManager?.UpdateColorCodingColors();
                
                yield return new WaitForSeconds(0.5f);
                
                // Load the deck item
                TTData.eGuiMode testedMode = modeInfo.Mode;
                Debug.Log($"[TEST] Phase: Loading deck item '{deckItem.itsID}' in {modeInfo.Name} mode...");
                // The stopwatch covers the whole LoadDeckItem coroutine, which ends with a
                // one-frame yield. The recorded load time therefore includes at least one frame on
                // top of the synchronous load.
                var loadStopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                yield return LoadDeckItem(targetDeck, deckItem);
                
                loadStopwatch.Stop();
                float loadTimeSeconds = loadStopwatch.ElapsedMilliseconds / 1000f;
                Debug.Log($"[TEST] Loading completed in {loadTimeSeconds:F2} seconds");
                
                // Deselect all to avoid false SELECTED tags
                itsSceneGraph?.DeselectNodesSelected();
                itsSceneGraph?.SelectionChanged();
                
                // Restore the tested mode after loading the deck item
                if (itsData.GetGuiMode() != testedMode) {
                    // Reached when the GUI is no longer in the tested mode after loading. The
                    // tested mode is set again and color coding refreshed, so the screenshot and
                    // measurement match the mode named in the result.
                    itsData.SetGuiMode(testedMode);
                    itsColorManager?.UpdateColorCodingColors();
                }
                
                Debug.Log("[TEST] Phase: Waiting for scene to stabilize...");
                yield return new WaitForSeconds(2f);
                
                // Replaces the result created at the top of the mode loop. The callbacks below
                // capture this variable, so they fill this new value.
                result = new TestResult();
                result.deckItemId = deckItem.itsID;
                result.loadTimeSeconds = loadTimeSeconds;
                result.testMode = modeInfo.Name;
                
                // Run visual test FIRST (before performance test)
                // This ensures no animations are running during screenshot capture
                if (itsVisualTestingEnabled) {
                    Debug.Log("[TEST] Phase: Running visual comparison (before performance test)...");
                    
                    // Use deck item ID and mode as test identifier for visual testing
                    string visualTestName = $"deck_{deckItem.itsID}_{modeInfo.Name.ToLower()}";
                    // The same name is used for the reference file, the visual and diff image
                    // names, and the performance test name. For example, item A1 in Paint mode
                    // gives deck_A1_paint and the reference ref_deck_A1_paint.png.
                    bool visualTestCompleted = false;
                    
                    yield return RunVisualTest(visualTestName, (passed, matchPercent) => {
                        result.visualTestRun = true;
                        result.visualTestPassed = passed;
                        result.visualMatchPercentage = matchPercent;
                        visualTestCompleted = true;
                    });
                    
                    if (visualTestCompleted) {
                        Debug.Log($"[TEST] Visual test {(result.visualTestPassed ? "PASSED" : "FAILED")} ({result.visualMatchPercentage:F1}% match)");
                    }
                }
                
                // Now run performance test (this may trigger animations)
                Debug.Log("[TEST] Phase: Beginning performance measurement...");
                bool hasResult = false;
                // Uses a fixed 10-second window and passes the running test index, so the progress
                // logs read "Item n/total". totalTests is at least 2 here, so the item-labelled
                // log format is always chosen.
                yield return MeasurePerformanceWithProgress(
                    $"deck_{deckItem.itsID}_{modeInfo.Name.ToLower()}", 
                    10f, 
                    r => { 
                        // Merge performance results with visual test results
                        MergePerformanceResults(ref result, r);
                        hasResult = true; 
                    },
                    currentTest,
                    totalTests
                );
                
                // A pass whose measurement produced no result is neither saved nor listed, and no
                // error is logged for it.
                if (hasResult) {
                    // Save results
                    SaveResultsToCSV(result);
                    
                    // Add to results list
                    itsCurrentTestResults.Add(result);
                    
                    Debug.Log($"[TEST] Item {currentItem} ({modeInfo.Name} mode) Complete:");
                    Debug.Log($"[TEST]   - Loading Time: {result.loadTimeSeconds:F2}s");
                    Debug.Log($"[TEST]   - Average Frame Time: {result.avgFrameTime:F1}ms");
                    Debug.Log($"[TEST]   - Average FPS: {result.avgFPS:F1}");
                    Debug.Log($"[TEST]   - Scene Complexity: {result.layerCount} layers, {result.animationCount} animations");
                    
                    // Log visual test results if available
                    if (result.visualTestRun) {
                        Debug.Log($"[TEST]   - Visual Test: {(result.visualTestPassed ? "PASSED" : "FAILED")} ({result.visualMatchPercentage:F1}% match)");
                    }
                }
                
                // Small pause between tests
                yield return new WaitForSeconds(1f);
            }
            
            // Pause between items
            yield return new WaitForSeconds(1f);
        }
        
        itsCurrentStatus = $"Complete: Tested {deckItems.Count} items in both modes";
        Debug.Log($"[TEST] ========== TEST SUITE COMPLETE ==========");
        // deckItems.Count * 2 equals totalTests because modes holds exactly two entries.
        Debug.Log($"[TEST] Total items tested: {deckItems.Count} items x 2 modes = {deckItems.Count * 2} tests");
        Debug.Log($"[TEST] Results saved to: {GetTestResultsPath()}");
        
        // Show summary
        ShowTestSummary();
        
        // Restore original canvas resolution
        if (itsVisualTestingEnabled) {
            RestoreCanvasResolution();
        }
        
        itsIsTestRunning = false;
    }
    
    // Find a deck by name in the deck list
    TTDeck FindDeckByName(TTDeckList deckList, string deckName) {
        // A linear scan that returns the first deck whose GetName equals the name (ordinal,
        // case-sensitive string equality). When names are duplicated, the earliest deck wins.
        // Returns null when GetDecks returns null or no deck matches.
        List<TTDeck> decks = deckList.GetDecks();
        if (decks == null) return null;
        
        foreach (TTDeck deck in decks) {
            if (deck.GetName() == deckName) {
                return deck;
            }
        }
        
        return null;
    }
    
    // Load a deck item
    IEnumerator LoadDeckItem(TTDeck deck, TTDeckItem item) {
        Debug.Log($"[TEST] Loading deck item {item.itsID}");
        
        if (itsFileIO == null || itsDataStore == null) {
            Debug.LogError("[TEST] Could not get required services for loading deck item!");
            yield break;
        }
        
        // Load the deck commands
        try {
            // LoadCommands fills several out values that this method does not use; only the
            // returned command list is used. C# does not allow yield return inside a try block
            // that has a catch clause, so the load runs synchronously inside the try and the only
            // yield comes after it.
            List<TTDrawCommandBase> commands = itsFileIO.LoadCommands(deck, item, 0, 
                out Dictionary<Guid, int> layerOrigHistory, 
                out DeckCommandSerializer.StoredTemplate[] templates, 
                out byte[] captureVideoBytes, false);
            
            // A null or empty command list only logs a warning. The coroutine still ends normally,
            // so the caller goes on to measure whatever scene remains.
            if (commands != null && commands.Count > 0) {
                // Use the original node ID from the deck item - don't generate a new one
                Guid originalNodeId = item.itsRootCommandID;
                
                // Load the commands
                Guid nodeID = itsDataStore.LoadCommandsDeck(originalNodeId, commands, Vector2.zero, TTDataStore.eLoadType.eInsertOriginal);
                Debug.Log($"[TEST] Loaded {commands.Count} commands for deck item");
                
                // Set root node to full opacity for proper color coding
                if (itsSceneGraph != null) {
                    // The root node is looked up by the ID that LoadCommandsDeck returned, not by
                    // the stored root command ID passed into it.
                    TTSceneGraphNode rootNode = itsSceneGraph.GetSceneGraphNode(nodeID);
                    if (rootNode != null) {
                        rootNode.SetAlphaLocal(1.0f);
                        Debug.Log($"[TEST] Set root node to full opacity");
                    } else {
                        Debug.LogWarning($"[TEST] Could not find root node with ID {nodeID}");
                    }
                }
                
                // Verify scene graph state
                if (itsSceneGraph != null) {
                    var layers = itsSceneGraph.GetSceneGraphLayers();
                    if (layers != null) {
                        Debug.Log($"[TEST] After loading deck item: {layers.Count} layers in scene graph");
                        
                        // Check for any potential issues
                        foreach (var kvp in layers) {
                            var layer = kvp.Value;
                            if (layer != null) {
                                // Verify the layer is properly registered
                                var retrievedLayer = itsSceneGraph.GetSceneGraphLayer(layer.GetID());
                                // Each layer in the dictionary is looked up again by its own ID. A
                                // miss only logs an error, and the load is still treated as done.
                                if (retrievedLayer == null) {
                                    Debug.LogError($"[TEST] Layer {layer.GetID()} not properly registered!");
                                }
                            }
                        }
                    }
                }
            } else {
                Debug.LogWarning($"[TEST] No commands found for deck item {item.itsID}");
            }
        } catch (Exception ex) {
            Debug.LogError($"[TEST] Failed to load deck item: {ex.Message}");
        }
        
        // Reached on every path except the early return for missing services. It gives the loaded
        // scene one frame before the caller continues.
        yield return null;
    }
    
    // Clear all layers and animations from the current scene
    void ClearCurrentScene() {
        // Destroys every parentless node found among the layers, empties and images, so each tree
        // is removed starting from its root. An exception from one node is logged as a warning and
        // the remaining roots are still destroyed. Any other exception ends the clear with an
        // error log and stack trace.
        Debug.Log("[TEST] Clearing current scene...");
        
        try {
            // Falls back to searching the scene if the cached reference is null. If neither finds
            // a scene graph, nothing is cleared.
            var sceneGraph = itsSceneGraph ?? FindFirstObjectByType<TTSceneGraph>();
            if (sceneGraph == null) return;
            
            // Collect all root nodes (nodes without parents) from different node types
            var rootNodes = new List<TTSceneGraphNode>();
            // Roots from all three dictionaries are gathered before any destruction starts.
            // Destroying one tree therefore cannot change the collections being scanned.
            CollectRootNodes(sceneGraph.GetSceneGraphLayers(), rootNodes);
            CollectRootNodes(sceneGraph.GetSceneGraphEmpties(), rootNodes);
            CollectRootNodes(sceneGraph.GetSceneGraphImages(), rootNodes);
            
            // Destroy each root node tree (this will recursively destroy all children)
            foreach (var node in rootNodes) {
                try {
                    if (node != null) {
                        node.DestroyTree(true); // Animate=true to properly clean up animations
                    }
                } catch (Exception ex) {
                    Debug.LogWarning($"[TEST] Error destroying node: {ex.Message}");
                }
            }
            
            Debug.Log($"[TEST] Cleared {rootNodes.Count} root scene graph nodes (kept viewports)");
            
            // Clear any animations
            ClearAnimations(sceneGraph);
            
            // Force garbage collection
            GC.Collect();
            // The second collection reclaims objects whose finalizers ran during
            // WaitForPendingFinalizers. Memory freed that way is then collected before the next
            // item loads.
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        catch (Exception ex) {
            Debug.LogError($"[TEST] Error clearing scene: {ex.Message}");
            Debug.LogError($"[TEST] Stack trace: {ex.StackTrace}");
        }
    }
    
    // Helper method to collect root nodes from a dictionary of scene graph nodes
    void CollectRootNodes<T>(Dictionary<Guid, T> nodes, List<TTSceneGraphNode> rootNodes) 
        where T : TTSceneGraphNode {
        // Adds each non-null node whose GetParent is null; child nodes are left to DestroyTree on
        // their root. The values are copied with ToList before iterating, so the scan works on a
        // snapshot of the dictionary taken at call time.
        if (nodes == null) return;
        
        foreach (var node in nodes.Values.ToList()) {
            if (node != null && node.GetParent() == null) {
                rootNodes.Add(node);
            }
        }
    }
    
    void ClearAnimations(TTSceneGraph sceneGraph) {
        // Passes every non-null animation node, not only roots, to the animation recorder in one
        // call. Returns quietly when no recorder resolves or the scene has no animations.
        // Exceptions only produce a warning, so clearing the scene still completes.
        if (itsAnimationManager == null) return;
        
        try {
            var animations = sceneGraph.GetSceneGraphAnimations();
            if (animations == null || animations.Count == 0) return;
            
            // Get all animation nodes (not just root nodes)
            var animationNodes = animations.Values
                .Where(a => a != null)
                .Cast<TTSceneGraphNode>()
                .ToList();
                
            if (animationNodes.Count > 0) {
                itsAnimationManager.ClearAnimationsAll(animationNodes);
                Debug.Log($"[TEST] Cleared {animationNodes.Count} animations");
            }
        } catch (Exception ex) {
            Debug.LogWarning($"[TEST] Error clearing animations: {ex.Message}");
        }
    }
    
    // Test result structure
    [Serializable]
    public struct TestResult {
        /// <summary>
        /// A value type, so assigning a TestResult makes an independent copy. That is why
        /// MergePerformanceResults takes its target by ref and the test coroutines rely on lambdas
        /// that capture the local variable. Unset fields keep their defaults; for a single test,
        /// testMode and deckItemId stay null, and the CSV writes them as N/A and an empty cell.
        /// </summary>
        public string timestamp;
        public string testName;
        // Performance metrics
        public float avgFrameTime;
        public float avgFPS;
        public float minFrameTime;
        public float maxFrameTime;
        public float stdDevFrameTime;
        public int totalFrames;
        public int gcCollections;
        /// <summary>
        /// Whole megabytes from the profiler totals, rounded down by integer division by 1048576.
        /// </summary>
        public long memoryUsedMB;
        public long memoryAllocatedMB;
        public string buildVersion;
        public string platform;
        public int layerCount;
        public int animationCount;
        // Deck test specific data
        public string deckItemId;
        public float loadTimeSeconds;
        public string testMode; // Animation or Paint
        // Visual test data
        public bool visualTestRun;
        public bool visualTestPassed;
        /// <summary>
        /// Stored on a 0 to 100 scale, unlike the 0 to 1 threshold.
        /// </summary>
        public float visualMatchPercentage;
    }
    
    // Save results to CSV
    void SaveResultsToCSV(TestResult result) {
        // Appends one row to a file named after the local date, so every run on the same day
        // shares one CSV. The header is written only when the file did not exist before it was
        // opened. A write failure is logged, and the result then exists only in memory.
        string today = System.DateTime.Now.ToString("yyyyMMdd");
        string fileName = $"test_results_{today}.csv";
        string filePath = Path.Combine(GetTestResultsPath(), fileName);
        
        // Create header if file doesn't exist
        bool needsHeader = !File.Exists(filePath);
        
        try {
            using (StreamWriter writer = new StreamWriter(filePath, true)) {
                if (needsHeader) {
                    writer.WriteLine("Timestamp,Test Name,Test Mode,Load Time (s),Avg Frame (ms),Avg FPS,Min Frame (ms),Max Frame (ms),StdDev (ms),Total Frames,GC Collections,Memory Used (MB),Memory Allocated (MB),Layers,Animations,Build Version,Platform,Deck Item ID,Visual Test Run,Visual Test Passed,Visual Match %");
                }
                
                // Columns follow the header order and values are written without quoting. A
                // missing mode is written as N/A, a missing deck item ID as an empty cell, and the
                // visual match as a number from 0 to 100.
                writer.WriteLine($"{result.timestamp},{result.testName},{result.testMode ?? "N/A"},{result.loadTimeSeconds:F2},{result.avgFrameTime:F2},{result.avgFPS:F1},{result.minFrameTime:F2},{result.maxFrameTime:F2},{result.stdDevFrameTime:F2},{result.totalFrames},{result.gcCollections},{result.memoryUsedMB},{result.memoryAllocatedMB},{result.layerCount},{result.animationCount},{result.buildVersion},{result.platform},{result.deckItemId ?? ""},{result.visualTestRun},{result.visualTestPassed},{result.visualMatchPercentage:F2}");
            }
            
            Debug.Log($"[TEST] CSV saved: {filePath}");
        } catch (Exception ex) {
            Debug.LogError($"[TEST] Failed to save CSV: {ex.Message}");
        }
    }
    
    // Get the path for test results storage
    static string GetTestResultsPath() {
        // Creates the folder on demand, so every caller, including the static ClearTestData, gets
        // a directory that exists.
        string path = Path.Combine(Application.persistentDataPath, "TestResults");
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
        }
        return path;
    }
    
    // Capture the current scene as a screenshot
    Texture2D CaptureScreenshot() {
        // Calls Render on the viewport camera, then reads its render texture into a new RGB24
        // texture. If the viewport camera was off, it is switched on for the capture and off again
        // afterwards. The caller owns the returned texture and must Destroy it. Null means the
        // capture failed, including when an exception was thrown.
        try {
            if (itsSceneGraphCameraManager == null) {
                Debug.LogError("[TEST] Could not get TTSceneGraphCameraManager");
                return null;
            }
            
            // Check if viewport camera is currently active
            bool viewportCameraWasActive = itsSceneGraphCameraManager.ViewportCameraActive();
            
            // If viewport camera is not active, activate it temporarily
            if (!viewportCameraWasActive) {
                Debug.Log("[TEST] Activating viewport camera for screenshot capture");
                itsSceneGraphCameraManager.SetViewportCameraActive(true);
            }
            
            // Get the viewport camera and its render texture
            TTSceneGraphCamera viewportSceneCamera = itsSceneGraphCameraManager.GetViewportCamera();
            if (viewportSceneCamera == null || viewportSceneCamera.GetCamera() == null) {
                Debug.LogError("[TEST] Could not get viewport camera");
                return null;
            }
            
            Camera viewportCamera = viewportSceneCamera.GetCamera();
            RenderTexture renderTexture = viewportCamera.targetTexture;
            // Only a camera with a target texture can be read here; this method never captures the
            // screen itself.
            if (renderTexture == null) {
                Debug.LogError("[TEST] Viewport camera has no render texture");
                return null;
            }
            
            // Render the camera to the render texture
            viewportCamera.Render();
            
            // Store the current active render texture
            RenderTexture previousActiveRT = RenderTexture.active;
            
            // Set the render texture as active and read from it
            RenderTexture.active = renderTexture;
            // ReadPixels copies from RenderTexture.active, which is why the camera's texture is
            // made active first and the previous one is restored afterwards. RGB24 has no alpha
            // channel, and PixelsMatch does not compare alpha either.
            Texture2D texture = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
            texture.Apply();
            
            // Restore the previous active render texture
            RenderTexture.active = previousActiveRT;
            
            // Deactivate the viewport camera if we activated it
            if (!viewportCameraWasActive) {
                Debug.Log("[TEST] Deactivating viewport camera after screenshot capture");
                itsSceneGraphCameraManager.SetViewportCameraActive(false);
            }
            
            Debug.Log($"[TEST] Captured screenshot from viewport: {renderTexture.width}x{renderTexture.height}");
            return texture;
        }
        catch (Exception ex) {
            Debug.LogError($"[TEST] Failed to capture screenshot: {ex.Message}");
            return null;
        }
    }
    
    // Helper methods for image comparison
    private bool PixelsMatch(Color32 c1, Color32 c2) {
        // With tolerance 10, (100, 50, 0) against (108, 60, 11) fails: red differs by 8 and green
        // by 10, both within tolerance, but blue differs by 11.
        return Mathf.Abs(c1.r - c2.r) <= itsColorTolerance &&
               Mathf.Abs(c1.g - c2.g) <= itsColorTolerance &&
               Mathf.Abs(c1.b - c2.b) <= itsColorTolerance;
    }
    
    /// <summary>
    /// Both textures must exist and have the same width and height, so the two pixel arrays line up
    /// index by index. GenerateDiffImage passes false because RunVisualTest only calls it after
    /// CompareImages, which has already logged the same problem.
    /// </summary>
    private bool ValidateTexturesForComparison(Texture2D current, Texture2D reference, bool logErrors = true) {
        if (current == null || reference == null) {
            if (logErrors) Debug.LogError("[TEST] Cannot compare null images");
            return false;
        }
        
        if (current.width != reference.width || current.height != reference.height) {
            if (logErrors) {
                Debug.LogError($"[TEST] Image size mismatch: {current.width}x{current.height} vs {reference.width}x{reference.height}");
            }
            return false;
        }
        
        return true;
    }
    
    // Compare two images and return the match percentage
    private bool CompareImages(Texture2D current, Texture2D reference, out float matchPercentage) {
        // Counts the pixels that pass PixelsMatch and returns their share of the total; the share
        // stays zero when validation fails. For example, a 1920x1080 capture has 2,073,600 pixels,
        // and 2,000,000 matches give 0.9645, which passes the default 0.95 threshold.
        matchPercentage = 0f;
        
        if (!ValidateTexturesForComparison(current, reference, true)) {
            return false;
        }
        
        // Compare pixels with tolerance
        Color32[] currentPixels = current.GetPixels32();
        Color32[] referencePixels = reference.GetPixels32();
        
        int matchingPixels = 0;
        for (int i = 0; i < currentPixels.Length; i++) {
            if (PixelsMatch(currentPixels[i], referencePixels[i])) {
                matchingPixels++;
            }
        }
        
        matchPercentage = (float)matchingPixels / currentPixels.Length;
        return matchPercentage >= itsVisualMatchThreshold;
    }
    
    // Generate a diff image highlighting differences
    private Texture2D GenerateDiffImage(Texture2D current, Texture2D reference) {
        // Builds a same-size image in which matching pixels keep the current color and every
        // failing pixel is pure red. Returns null when validation fails. The caller destroys the
        // result.
        if (!ValidateTexturesForComparison(current, reference, false)) {
            return null;
        }
        
        Texture2D diffTexture = new Texture2D(current.width, current.height, TextureFormat.RGB24, false);
        Color32[] currentPixels = current.GetPixels32();
        Color32[] referencePixels = reference.GetPixels32();
        Color32[] diffPixels = new Color32[currentPixels.Length];
        
        for (int i = 0; i < currentPixels.Length; i++) {
            if (PixelsMatch(currentPixels[i], referencePixels[i])) {
                diffPixels[i] = currentPixels[i];
            } else {
                diffPixels[i] = new Color32(255, 0, 0, 255); // Red for differences
            }
        }
        
        diffTexture.SetPixels32(diffPixels);
        diffTexture.Apply();
        
        return diffTexture;
    }
    
    // Save reference image for a test
    void SaveReferenceImage(string testName, Texture2D image) {
        if (image == null) {
            Debug.LogError("[TEST] Cannot save null reference image");
            return;
        }
        
        string referencesPath = GetTestReferencesPath();
        // References are stored in TestReferences as ref_<sanitized name>.png and overwritten on
        // each save, so calling this replaces the baseline for that test name.
        string fileName = $"ref_{SanitizeFilename(testName)}.png";
        string filePath = Path.Combine(referencesPath, fileName);
        
        try {
            byte[] pngData = image.EncodeToPNG();
            File.WriteAllBytes(filePath, pngData);
            Debug.Log($"[TEST] Saved reference image: {filePath}");
        }
        catch (Exception ex) {
            Debug.LogError($"[TEST] Failed to save reference image: {ex.Message}");
        }
    }
    
    // Load reference image for a test
    Texture2D LoadReferenceImage(string testName) {
        // A missing file is an expected case and returns null, which RunVisualTest treats as the
        // first run of that test. A file that cannot be decoded also returns null, and
        // RunVisualTest then writes the current screenshot over it as the new reference.
        string referencesPath = GetTestReferencesPath();
        string fileName = $"ref_{SanitizeFilename(testName)}.png";
        string filePath = Path.Combine(referencesPath, fileName);
        
        if (!File.Exists(filePath)) {
            Debug.Log($"[TEST] No reference image found at: {filePath}");
            return null;
        }
        
        try {
            byte[] pngData = File.ReadAllBytes(filePath);
            Texture2D texture = new Texture2D(2, 2); // Size will be replaced
            
            if (texture.LoadImage(pngData)) {
                Debug.Log($"[TEST] Loaded reference image: {filePath}");
                return texture;
            } else {
                Debug.LogError($"[TEST] Failed to decode reference image: {filePath}");
                return null;
            }
        }
        catch (Exception ex) {
            Debug.LogError($"[TEST] Failed to load reference image: {ex.Message}");
            return null;
        }
    }
    
    // Run visual test - capture screenshot and compare with reference
    IEnumerator RunVisualTest(string testName, Action<bool, float> onComplete) {
        // Reports its outcome through onComplete as a pass flag and a match percentage. It waits
        // one frame, captures the viewport, and saves the capture with the visual prefix. It then
        // either creates a reference when none loads, reporting a pass at 100, or compares the two
        // images and writes a diff image if the comparison fails. Every path invokes the callback
        // exactly once, and both textures are destroyed before the coroutine ends.
        if (!itsVisualTestingEnabled) {
            onComplete?.Invoke(true, 100f);
            yield break;
        }
        
        Debug.Log($"[TEST] Running visual test for: {testName}");
        
        // Wait a frame for scene to be fully rendered
        yield return null;
        
        // Capture current screenshot
        Texture2D currentImage = CaptureScreenshot();
        if (currentImage == null) {
            Debug.LogError("[TEST] Failed to capture screenshot");
            onComplete?.Invoke(false, 0f);
            yield break;
        }
        
        // Save the current screenshot
        SaveVisualTestImage(testName, currentImage, "visual");
        
        // Load reference image
        Texture2D referenceImage = LoadReferenceImage(testName);
        if (referenceImage == null) {
            // No reference exists - save current as reference
            Debug.Log($"[TEST] Creating new reference for: {testName}");
            SaveReferenceImage(testName, currentImage);
            onComplete?.Invoke(true, 100f);
        } else {
            // Compare images
            float matchPercentage;
            bool passed = CompareImages(currentImage, referenceImage, out matchPercentage);
            
            Debug.Log($"[TEST] Visual test {(passed ? "PASSED" : "FAILED")} - Match: {matchPercentage * 100f:F2}%");
            
            // If it failed, create and save the diff image immediately with the test name
            if (!passed) {
                Texture2D diffImage = GenerateDiffImage(currentImage, referenceImage);
                if (diffImage != null) {
                    SaveVisualTestImage(testName, diffImage, "diff");
                    Destroy(diffImage);
                    Debug.Log($"[TEST] Diff image created and saved for failed test: {testName}");
                }
            }
            
            // CompareImages returns a fraction, so a match of 0.9645 is reported as 96.45.
            onComplete?.Invoke(passed, matchPercentage * 100f);
        }
        
        // Clean up
        if (currentImage != null) Destroy(currentImage);
        // Textures created at runtime are not freed by garbage collection of their managed object,
        // so both are destroyed explicitly.
        if (referenceImage != null) Destroy(referenceImage);
    }
    
    // Save visual test image
    void SaveVisualTestImage(string testName, Texture2D image, string prefix) {
        if (image == null) return;
        
        string testResultsPath = GetTestResultsPath();
        // The timestamp to the second keeps repeated runs apart, as in
        // visual_deck_A1_paint_<date>_<time>.png. Two saves with the same prefix and name within
        // one second get the same file name, and the later save replaces the earlier file.
        string fileName = $"{prefix}_{SanitizeFilename(testName)}_{System.DateTime.Now:yyyyMMdd_HHmmss}.png";
        string filePath = Path.Combine(testResultsPath, fileName);
        
        try {
            byte[] pngData = image.EncodeToPNG();
            File.WriteAllBytes(filePath, pngData);
            
            // Only diff images update the path returned by GetLastDiffImagePath.
            if (prefix == "diff") {
                itsLastDiffImagePath = filePath;
                Debug.Log($"[TEST] Saved diff image: {filePath}");
            }
        }
        catch (Exception ex) {
            Debug.LogError($"[TEST] Failed to save {prefix} image: {ex.Message}");
        }
    }
    
    // Update reference image coroutine
    IEnumerator UpdateReferenceCoroutine(string testName) {
        // Switches to the standard canvas whether or not visual testing is enabled, so the new
        // reference has the resolution that visual tests capture at. It waits 1.5 s in total
        // before capturing and does not touch the running flag.
        Debug.Log($"[TEST] Updating reference for: {testName}");
        
        // Prepare for testing
        PrepareForTesting();
        
        // Set standard canvas resolution for consistent screenshots
        SetStandardCanvasResolution();
        yield return new WaitForSeconds(0.5f);
        
        // Wait for scene to be ready
        yield return new WaitForSeconds(1f);
        
        // Capture screenshot
        Texture2D screenshot = CaptureScreenshot();
        if (screenshot != null) {
            SaveReferenceImage(testName, screenshot);
            Destroy(screenshot);
            Debug.Log($"[TEST] Reference updated for: {testName}");
        } else {
            Debug.LogError("[TEST] Failed to capture screenshot for reference update");
        }
        
        // Restore original canvas resolution
        RestoreCanvasResolution();
    }
    
    // Update all reference images coroutine
    IEnumerator UpdateAllReferencesCoroutine() {
        // Walks every item of the default deck in Animation and then Paint mode: it clears the
        // scene, sets the mode, loads the item, waits 2 s and captures. Each capture is saved as
        // the reference under the deck_<id>_<mode> name that TestDeckItemsSequentially compares
        // against. The mode is set only through SetGuiMode here, with no switch-away step, layer
        // area path, color refresh or deselection.
        Debug.Log("[TEST] Updating all references...");
        
        // Enable visual testing temporarily
        bool originalVisualState = itsVisualTestingEnabled;
        // Forced on for the whole update and reset to the caller's setting on both exit paths.
        itsVisualTestingEnabled = true;
        
        // Set standard canvas resolution for consistent screenshots
        SetStandardCanvasResolution();
        yield return new WaitForSeconds(0.5f);
        
        if (itsData == null) {
            Debug.LogError("[TEST] Could not find TTData!");
            RestoreCanvasResolution();
            itsVisualTestingEnabled = originalVisualState;
            yield break;
        }
        
        // Load deck references
        if (itsDeckList != null) {
            // A missing deck list or deck skips the loop without an error. The canvas is still
            // restored and the final "all updated" message is still logged.
            TTDeck targetDeck = FindDeckByName(itsDeckList, "Velreno Testing");
            if (targetDeck != null) {
                List<TTDeckItem> deckItems = targetDeck.GetDeckItems();
                
                var modes = new[] {
                    new {Mode = TTData.eGuiMode.eAnimation, Name = "Animation"},
                    new {Mode = TTData.eGuiMode.ePaint, Name = "Paint"}
                };
                
                foreach (var deckItem in deckItems) {
                    foreach (var modeInfo in modes) {
                        ClearCurrentScene();
                        
                        // Set GUI mode before loading
                        itsData.SetGuiMode(modeInfo.Mode);
                        yield return new WaitForSeconds(0.5f);
                        
                        // Load the deck item
                        yield return LoadDeckItem(targetDeck, deckItem);
                        yield return new WaitForSeconds(2f);
                        
                        // Update reference regardless of success (we're explicitly updating)
                        string testName = $"deck_{deckItem.itsID}_{modeInfo.Name.ToLower()}";
                        // Overwrites any existing reference without comparing. A failed capture
                        // leaves the old reference in place.
                        Texture2D screenshot = CaptureScreenshot();
                        if (screenshot != null) {
                            SaveReferenceImage(testName, screenshot);
                            Destroy(screenshot);
                            Debug.Log($"[TEST] Updated reference for {testName}");
                        }
                    }
                }
            }
        }
        
        // Restore original canvas resolution
        RestoreCanvasResolution();
        itsVisualTestingEnabled = originalVisualState;
        
        Debug.Log("[TEST] All references updated");
    }
    
    // Get test references path
    static string GetTestReferencesPath() {
        // Kept separate from TestResults, so ClearTestData never removes reference images.
        string path = Path.Combine(Application.persistentDataPath, "TestReferences");
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
        }
        return path;
    }
    
    // Sanitize filename
    string SanitizeFilename(string filename) {
        // Replaces each character that the platform forbids in file names with an underscore; for
        // example, a/b becomes a_b.
        char[] invalidChars = Path.GetInvalidFileNameChars();
        foreach (char c in invalidChars) {
            filename = filename.Replace(c, '_');
        }
        return filename;
    }
    
    // Close the debug menu before testing
    void PrepareForTesting() {
        // Does nothing until EnsureCachedReferences has found the menu manager.
        if (itsMenuManager != null) {
            itsMenuManager.OpenDebugMenu(false);
        }
    }
    
    // Merge performance results with visual test results while preserving visual test info
    private static void MergePerformanceResults(ref TestResult target, TestResult source) {
        // Copies only the fields that MeasurePerformanceWithProgress produces. deckItemId,
        // loadTimeSeconds, testMode and the three visual fields of the target keep their values,
        // so the placeholder visual values in the measured result never overwrite real visual
        // data.
        target.timestamp = source.timestamp;
        target.testName = source.testName;
        target.avgFrameTime = source.avgFrameTime;
        target.avgFPS = source.avgFPS;
        target.minFrameTime = source.minFrameTime;
        target.maxFrameTime = source.maxFrameTime;
        target.stdDevFrameTime = source.stdDevFrameTime;
        target.totalFrames = source.totalFrames;
        target.gcCollections = source.gcCollections;
        target.memoryUsedMB = source.memoryUsedMB;
        target.memoryAllocatedMB = source.memoryAllocatedMB;
        target.buildVersion = source.buildVersion;
        target.platform = source.platform;
        target.layerCount = source.layerCount;
        target.animationCount = source.animationCount;
    }
    
    // Show summary of results
    void ShowTestSummary() {
        // Prints one fixed-width row per stored result and, when there is more than one, an
        // AVERAGE row. Each cell is padded or cut to its column width so the table stays aligned
        // in the log.
        if (itsCurrentTestResults.Count == 0) return;
        
        Debug.Log("[TEST] ======================================= PERFORMANCE & VISUAL TEST RESULTS =======================================");
        Debug.Log("[TEST]");
        
        // Show all results in a compact format
        Debug.Log("[TEST] Test Name            | Mode      | Load(s) | Frame Time | FPS    | Visual Test    | Layers | Anims");
        Debug.Log("[TEST] ---------------------|-----------|---------|------------|--------|----------------|--------|-------");
        
        foreach (TestResult r in itsCurrentTestResults) {
            string shortName = FormatTestName(r.testName);
            if (shortName.Length > 20) shortName = shortName.Substring(0, 17) + "...";
            
            string mode = r.testMode ?? "N/A";
            if (mode.Length > 9) mode = mode.Substring(0, 9);
            
            string visualTest = FormatVisualTestResult(r);
            
            Debug.Log($"[TEST] {shortName,-20} | {mode,-9} | {r.loadTimeSeconds,7:F2} | {r.avgFrameTime,8:F1}ms | {r.avgFPS,6:F1} | {visualTest,-14} | {r.layerCount,6} | {r.animationCount,5}");
        }
        
        if (itsCurrentTestResults.Count > 1) {
            Debug.Log("[TEST] ---------------------|-----------|---------|------------|--------|----------------|--------|-------");
            
            // Calculate averages
            float avgFrameTime = itsCurrentTestResults.Average(r => r.avgFrameTime);
            float avgLoadTime = itsCurrentTestResults.Average(r => r.loadTimeSeconds);
            // FPS here comes from the mean frame time, not from averaging each test's FPS. Frame
            // times of 10 ms and 20 ms average to 15 ms and give 66.7 FPS, whereas averaging 100
            // and 50 FPS would give 75.
            float avgFPS = avgFrameTime > 0 ? 1000f / avgFrameTime : 0;
            
            // Count visual tests
            var visualTests = itsCurrentTestResults.Where(r => r.visualTestRun).ToList();
            // Counts passes among the results where a visual test ran and averages their match
            // percentages, giving text such as "3/4 (97.2%)". Shows "-" when no visual test ran.
            string visualSummary = visualTests.Count > 0 ? 
                $"{visualTests.Count(r => r.visualTestPassed)}/{visualTests.Count} ({visualTests.Average(r => r.visualMatchPercentage):F1}%)" : "-";
            
            Debug.Log($"[TEST] {"AVERAGE",-20} | {"All",-9} | {avgLoadTime,7:F2} | {avgFrameTime,8:F1}ms | {avgFPS,6:F1} | {visualSummary,-14} | {"-",6} | {"-",5}");
        }
        
        Debug.Log("[TEST] ====================================================================================================================");
        Debug.Log("[TEST]");
        Debug.Log($"[TEST] Results saved to: {GetTestResultsPath()}");
    }
    
    /// <summary>
    /// Strips a leading deck_ and at most one trailing mode suffix, then limits the result to 15
    /// characters. deck_abc123_paint becomes abc123, and an ID longer than 15 characters becomes
    /// its first 12 characters followed by "...".
    /// </summary>
    string FormatTestName(string testName) {
        // Remove common prefixes and make more readable
        string formatted = testName;
        
        // Remove "deck_" prefix
        if (formatted.StartsWith("deck_")) {
            formatted = formatted.Substring(5);
        }
        
        // Remove mode suffixes (_animation, _paint)
        string[] modes = { "_animation", "_paint" };
        foreach (string mode in modes) {
            if (formatted.EndsWith(mode)) {
                formatted = formatted.Substring(0, formatted.Length - mode.Length);
                break;
            }
        }
        
        // If still too long, truncate
        if (formatted.Length > 15) {
            formatted = formatted.Substring(0, 12) + "...";
        }
        
        return formatted;
    }
    
    string FormatVisualTestResult(TestResult result) {
        if (!result.visualTestRun) {
            return "N/A";
        }
        
        string status = result.visualTestPassed ? "PASS" : "FAIL";
        // "PASS (100.0%)" is 13 characters, so the 14-character cap leaves these strings whole for
        // any match from 0 to 100.
        string formatted = $"{status} ({result.visualMatchPercentage:F1}%)";
        
        // Truncate if too long for formatting
        return formatted.Length > 14 ? formatted.Substring(0, 14) : formatted;
    }
    
    // Measure performance with progress updates for deck testing
    IEnumerator MeasurePerformanceWithProgress(string testName, float duration, Action<TestResult> onComplete,
                                             int currentItem = 1, int totalItems = 1) {
        // Get scene statistics
        int layerCount = 0;
        // Counts the scene content first, then records Time.deltaTime in milliseconds once per
        // frame until the scaled game time since the start reaches duration. It finally passes one
        // TestResult to onComplete. A 10 s window at 60 FPS takes roughly 600 samples.
        int animationCount = 0;
        
        // Try to get layer count
        try {
            var layers = UnityEngine.Object.FindObjectsByType<TTSceneGraphNodeComponent>(FindObjectsSortMode.None);
            if (layers != null) {
                // Layers are counted as node components whose GameObject name starts with layer_.
                // This count therefore comes from the Unity hierarchy, while the animation count
                // comes from the scene graph dictionary.
                layerCount = layers.Count(c => c.gameObject.name.StartsWith("layer_"));
            }
            
            // Get animation count from scene
            var sceneGraph = itsSceneGraph ?? FindFirstObjectByType<TTSceneGraph>();
            if (sceneGraph != null) {
                var animations = sceneGraph.GetSceneGraphAnimations();
                animationCount = animations?.Count ?? 0;
            }
            
            Debug.Log($"[TEST] Scene content: {layerCount} layers, {animationCount} animations");
        } catch (Exception ex) {
            Debug.LogWarning($"[TEST] Could not get scene info: {ex.Message}");
        }
        var frameTimes = new List<float>();
        // Only generation 0 collections are counted; the difference taken at the end is the number
        // that happened during the window.
        int gcStartCount = GC.CollectionCount(0);
        
        // Collect frame times
        float startTime = Time.time;
        
        while (Time.time - startTime < duration) {
            // Each sample is the length of the previous frame; 0.0167 s is recorded as 16.7 ms.
            frameTimes.Add(Time.deltaTime * 1000f); // Convert to ms
            
            // Progress logging every 10 frames
            if (frameTimes.Count % 10 == 0) {
                float progress = (Time.time - startTime) / duration;
                float currentFPS = 1000 / (Time.deltaTime * 1000f);
                // The outer check passes every 10 frames and the inner one every 60, so logging
                // happens only on frames 60, 120 and so on. Progress is the elapsed share of
                // duration.
                if (frameTimes.Count % 60 == 0) { // Log every 60 frames
                    if (totalItems > 1) {
                        Debug.Log($"[TEST] Item {currentItem}/{totalItems} - Progress: {progress * 100:F1}% - Current FPS: {currentFPS:F1}");
                    } else {
                        Debug.Log($"[TEST] Progress: {progress * 100:F1}% - Current FPS: {currentFPS:F1}");
                    }
                }
            }
            
            yield return null; // Wait for next frame
        }
        
        // Calculate statistics
        float totalTime = frameTimes.Sum();
        float minFrame = frameTimes.Min();
        float maxFrame = frameTimes.Max();
        
        // Standard deviation
        float avg = totalTime / frameTimes.Count;
        // This is the population standard deviation. Frame times of 16, 17 and 18 ms have a mean
        // of 17, squared deviations that sum to 2, and sqrt(2/3) ≈ 0.82 ms.
        float sumOfSquares = frameTimes.Sum(ft => (ft - avg) * (ft - avg));
        float stdDev = Mathf.Sqrt(sumOfSquares / frameTimes.Count);
        
        // Get full version with build number
        string buildVersion = Application.version; // fallback
        try {
            TTFileIO fileIO = itsFileIO ?? FindFirstObjectByType<TTFileIO>();
            if (fileIO != null) {
                // Prefers the version and build number from TTFileIO, formatted as "<version>
                // b<build>". Application.version is kept if no TTFileIO is found or the call
                // throws.
                buildVersion = $"{fileIO.GetVersion()} b{fileIO.GetBuildNumber()}";
            }
        } catch (Exception ex) {
            Debug.LogWarning($"[TEST] Could not get full version: {ex.Message}");
        }
        
        // Calculate average FPS
        float avgFPS = avg > 0 ? 1000f / avg : 0f;
        
        // Create result - ensure visual test fields are properly initialized
        TestResult result = new TestResult {
            timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            testName = testName,
            avgFrameTime = avg,
            avgFPS = avgFPS,
            minFrameTime = minFrame,
            maxFrameTime = maxFrame,
            stdDevFrameTime = stdDev,
            totalFrames = frameTimes.Count,
            gcCollections = GC.CollectionCount(0) - gcStartCount,
            memoryUsedMB = Profiler.GetTotalAllocatedMemoryLong() / 1048576,
            memoryAllocatedMB = Profiler.GetTotalReservedMemoryLong() / 1048576,
            buildVersion = buildVersion,
            platform = Application.platform.ToString(),
            layerCount = layerCount,
            animationCount = animationCount,
            // Ensure visual test fields are cleared for performance-only results
            visualTestRun = false,
            visualTestPassed = true,
            visualMatchPercentage = 100f
        };
        
        // The visual fields in this result are placeholders. Both test coroutines merge it with
        // MergePerformanceResults, which skips those fields.
        onComplete?.Invoke(result);
    }
    
    void Awake() {
        // Ensure single instance
        if (_instance != null && _instance != this) {
            // Keeps the first instance and destroys the whole GameObject of any later one,
            // including any other components on that object.
            Destroy(gameObject);
            return;
        }
        
        _instance = this;
        
        // Only mark as DontDestroyOnLoad if we're not already a child of something that is
        if (transform.parent == null) {
            // Unity applies DontDestroyOnLoad only to root objects, so an instance nested under a
            // parent depends on that parent's lifetime.
            DontDestroyOnLoad(gameObject);
        }
    }
    
    /// <summary>
    /// Fills each cached component field only while it is null, so repeated calls are cheap and a
    /// found reference is reused. Services behind interfaces are resolved by their own properties
    /// instead.
    /// </summary>
    void EnsureCachedReferences() {
        // Only cache references that aren't based on interfaces
        if (itsData == null)
            itsData = KGFAccessor.GetObject<TTData>();
        if (itsSceneGraph == null)
            itsSceneGraph = KGFAccessor.GetObject<TTSceneGraph>();
        if (itsFileIO == null)
            itsFileIO = KGFAccessor.GetObject<TTFileIO>();
        if (itsDataStore == null)
            itsDataStore = KGFAccessor.GetObject<TTDataStore>();
        if (itsDeckList == null)
            itsDeckList = KGFAccessor.GetObject<TTDeckList>();
        if (itsLayerArea == null)
            itsLayerArea = KGFAccessor.GetObject<TTGuiLayerArea>();
        if (itsMenuManager == null)
            itsMenuManager = KGFAccessor.GetObject<TTGuiMenuManager>();
        
        // Interface-based services are resolved lazily via properties
    }
    
    void OnDestroy() {
        // Only the registered instance clears the field, so a duplicate destroyed by Awake does
        // not unregister the live one.
        if (_instance == this) {
            _instance = null;
        }
    }
}
