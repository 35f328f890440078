/*
 * Resolves a localized string from a Unity Localization string table. It first awaits the
 * localization settings initialization, then awaits the string lookup. It falls back to the
 * caller's text when the key is blank, when either operation does not succeed, or when the result
 * is empty. WaitForOperationAsync turns an AsyncOperationHandle's Completed event into a Task so
 * that both waits can be awaited.
 */
using System;
using System.Threading.Tasks;
using Raid.Application.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Raid.Application.Localization
{
    /// <summary>
    /// Загружает строки через Unity Localization без ответственности за выбор языка.
    /// </summary>
    public sealed class UnityLocalizationTextLoader : ILocalizationTextLoader
    {
        /// <summary>
        /// Асинхронно возвращает строку из таблицы или запасной вариант.
        /// </summary>
        /// <param name="table">Имя string table.</param>
        /// <param name="key">Ключ записи.</param>
        /// <param name="fallback">Запасной текст.</param>
        /// <returns>Локализованная или запасная строка.</returns>
        public async Task<string> LoadAsync(string table, string key, string fallback)
        {
            // A blank table name is treated as a caller error and throws, while a blank key only
            // yields the fallback; every fallback path turns a null fallback into an empty string,
            // so the method never returns null.
            if (string.IsNullOrWhiteSpace(table))
            {
                throw new ArgumentException("Localization table не должен быть пустым.", nameof(table));
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                return fallback ?? string.Empty;
            }

            // The string database is queried only after initialization finishes; a failed
            // initialization returns the fallback instead of attempting the lookup.
            AsyncOperationHandle<LocalizationSettings> initialization = LocalizationSettings.InitializationOperation;
            if (!initialization.IsDone)
            {
                await WaitForOperationAsync(initialization);
            }

            if (initialization.Status != AsyncOperationStatus.Succeeded)
            {
                return fallback ?? string.Empty;
            }

            AsyncOperationHandle<string> operation = LocalizationSettings.StringDatabase
                .GetLocalizedStringAsync((TableReference)table, (TableEntryReference)key);
            if (!operation.IsDone)
            {
                await WaitForOperationAsync(operation);
            }

            if (operation.Status != AsyncOperationStatus.Succeeded)
            {
                return fallback ?? string.Empty;
            }

            string text = operation.Result;
            // A null or empty table entry counts as missing, so an entry authored as "" still
            // returns the fallback text.
            return string.IsNullOrEmpty(text) ? fallback ?? string.Empty : text;
        }

        /// <summary>
        /// Returns an already completed task when the handle is done. Otherwise it attaches a
        /// handler that removes itself and completes the task on Completed, whatever the final
        /// status, so callers must check Status afterwards.
        /// </summary>
        private static Task WaitForOperationAsync<T>(AsyncOperationHandle<T> operation)
        {
            if (operation.IsDone)
            {
                return Task.CompletedTask;
            }

            TaskCompletionSource<bool> completionSource = new();
            Action<AsyncOperationHandle<T>> onCompleted = null;
            onCompleted = _ =>
            {
                operation.Completed -= onCompleted;
                completionSource.TrySetResult(true);
            };
            operation.Completed += onCompleted;
            return completionSource.Task;
        }
    }
}
