using UnityEngine;

/// <summary>
/// TTAnimationKeyFrame[] に対する時刻 → キーインデックス解決を担うユーティリティ。
/// GC を発生させずに「現在フレームのキー取得」を高速化するために使う。
/// </summary>
public static class TTKeyFrameLookup {
    /// <summary>
    /// theCursor から前後に辿る歩数の上限。
    /// これを超えた場合は Find() 側で二分探索に切り替える。
    /// </summary>
    public const int MaxSteps = 4;

    /// <summary>
    /// 線形探索。theKeys[k-1].GetTime() ≤ theTime < theKeys[k].GetTime() を満たす最初の k を返す。
    /// theTime が最終キーを越えていれば theKeys.Length を返す。ソート有無を問わず常に正しい。
    /// </summary>
    public static int FindLinear(TTAnimationKeyFrame[] theKeys, float theTime) {
        int n = theKeys.Length;
        int k = 1;
        // Index 0 is never compared; the answer is at least 1, even for an empty or one-element
        // array.
        while( k < n && theTime >= theKeys[k].GetTime() ) {
            k++;
        }

        return k;
    }

    /// <summary>
    /// 渡された配列のインデックス 1 以降が時刻 (GetTime) 昇順に並んでいるかを判定する。
    /// 呼び出し側でキャッシュして sorted フラグ判定に使うことを想定。
    /// </summary>
    public static bool IsSorted(TTAnimationKeyFrame[] theKeys) {
        if( theKeys == null ) {
            return false;
        }

        // The check starts at index 2 because index 0 is never used by the lookups.
        for( int i = 2 ; i < theKeys.Length ; i++ ) {
            if( !( theKeys[i].GetTime() >= theKeys[i - 1].GetTime() ) ) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// カーソル付き探索。
    /// 戻り値は線形探索と同じ「k := theTime 直後の次キー」。
    /// theCursor には前回の戻り値を渡す。そこから前後に最大 MaxSteps 歩だけ移動し、超えた場合は二分探索に切り替える。
    /// theSorted == false の場合は theCursor を無視して線形探索へ退避する。
    /// </summary>
    public static int Find(TTAnimationKeyFrame[] theKeys, float theTime, bool theSorted, ref int theCursor) {
        int n = theKeys.Length;
        // With fewer than two keys the cursor cannot help, and the linear scan returns 1 directly.
        if( !theSorted || n < 2 ) {
            theCursor = FindLinear(theKeys, theTime);
            return theCursor;
        }

        int k = theCursor;
        // The cursor is clamped to 1..n, so a stale or default 0 cursor is still valid.
        if( k < 1 ) {
            k = 1;
        } else if( k > n ) {
            k = n;
        }

        int steps = 0;
        // 戻す: k-1 の時刻が theTime を超えていれば更に左へ
        while( k > 1 && !( theTime >= theKeys[k - 1].GetTime() ) ) {
            k--;
            // Backing up and advancing share one step budget, so at most MaxSteps + 1 moves happen
            // before the binary search.
            if( ++steps > MaxSteps ) {
                theCursor = Search(theKeys, theTime);
                return theCursor;
            }
        }

        // 進む: theKeys[k] が theTime 以下であれば右へ
        while( k < n && theTime >= theKeys[k].GetTime() ) {
            k++;
            if( ++steps > MaxSteps ) {
                theCursor = Search(theKeys, theTime);
                return theCursor;
            }
        }

        theCursor = k;
        return k;
    }

    // 二分探索。時刻昇順前提。戻り値は FindLinear と同じ k。
    private static int Search(TTAnimationKeyFrame[] theKeys, float theTime) {
        int lo = 1;
        int hi = theKeys.Length;
        while( lo < hi ) {
            // Both bounds are at most Length, so the sum cannot overflow.
            int mid = (lo + hi) >> 1;
            if( theTime >= theKeys[mid].GetTime() ) {
                lo = mid + 1;
            } else {
                hi = mid;
            }
        }

        return lo;
    }
}
