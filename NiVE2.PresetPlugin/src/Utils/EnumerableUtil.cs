/*
 * Re-implements a few LINQ-style sequence operations as plain static methods that take the
 * sequence as an ordinary argument, using NiVE2.Utils.Func and System.Predicate delegates. Select
 * and Where are iterators, so no work happens until the result is enumerated, and each new
 * enumeration runs the source and the delegate again. Any, Count, First and ToArray enumerate at
 * once. The First overloads return default(T) for an empty or unmatched sequence instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using NiVE2.Utils;
namespace NiVE2.PresetPlugin.Utils {
    /// <summary>
    /// IEnumerable 関係のユーティリティです。
    /// </summary>
    internal static class EnumerableUtil {

        /// <summary>
        /// 各要素に対して与えられた述語を適用した結果を含む System.Collections.Generic.IEnumerable〈TResult〉 を返します。
        /// </summary>
        public static IEnumerable<TResult> Select<TSource, TResult>(IEnumerable<TSource> source, NiVE2.Utils.Func<TSource, TResult> selector) {

            // The selector runs once per element as the caller pulls results, not when Select is
            // called.
            foreach (TSource item in source) {
                yield return selector(item);
            }
        }

        /// <summary>
        /// 指定された条件に基づいて 1 つのシーケンスの値をフィルター処理します。
        /// </summary>
        public static IEnumerable<T> Where<T>(IEnumerable<T> source, Predicate<T> predicate) {
            foreach (T item in source) {
                if (predicate(item)) {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// シーケンス内の要素に対してのいずれかの条件が発生しているかどうかを判断します。
        /// </summary>
        public static bool Any<T>(IEnumerable<T> source, Predicate<T> predicate) {
            foreach (T item in source) {
                if (predicate(item)) {
                    return true;
                }
            }
            // Reached only when no element satisfied the predicate, which includes an empty
            // source.
            return false;
        }

        /// <summary>
        /// シーケンスに含まれている数を表す System.Int32 を返します。
        /// </summary>
        public static int Count<T>(IEnumerable<T> source) {
            int count = 0;
            // Walks the whole sequence even for a collection that already knows its size, so the
            // cost is linear and a lazy source is fully evaluated.
            foreach (T item in source) {
                count++;
            }
            return count;
        }

        /// <summary>
        /// シーケンスの最初の要素を返します。
        /// </summary>
        public static T First<T>(IEnumerable<T> source) {
            foreach (T item in source) {
                return item;
            }
            // An empty sequence gives null for reference types and zero for value types, which a
            // caller cannot tell apart from a real first element of that value.
            return default(T);
        }

        /// <summary>
        /// シーケンスで指定条件に当てはまる最初の要素を返します。
        /// </summary>
        public static T First<T>(IEnumerable<T> source, Predicate<T> predicate) {
            foreach (T item in source) {
                if (predicate(item)) {
                    return item;
                }
            }
            return default(T);
        }

        /// <summary>
        /// IEnumerable〈T〉 から配列を生成します。
        /// </summary>
        public static T[] ToArray<T>(IEnumerable<T> source) {
            // List<T> gathers the sequence, then ToArray copies it into an array of exactly the
            // right length.
            return new List<T>(source).ToArray();
        }
    }
}
