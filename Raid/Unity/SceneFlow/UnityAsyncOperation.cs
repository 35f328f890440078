using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Единственное место адаптации Unity-операций к обычным Task.
    /// </summary>
    internal static class UnityAsyncOperation
    {
        /// <summary>
        /// Возвращает Task, который завершается по окончании AsyncOperation.
        /// </summary>
        public static Task WaitAsync(AsyncOperation operation)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));

            // An already finished operation returns at once, because completed would not fire
            // again for it.
            if (operation.isDone)
                return Task.CompletedTask;

            TaskCompletionSource<bool> completionSource =
                new TaskCompletionSource<bool>();

            // Declared before assignment so the lambda can unsubscribe itself and not keep the
            // completion source alive.
            Action<AsyncOperation> callback = null;
            callback = completedOperation =>
            {
                completedOperation.completed -= callback;
                completionSource.TrySetResult(true);
            };

            operation.completed += callback;

            // Если операция завершилась между проверкой isDone и подпиской,
            // Unity может не вызвать handler во второй раз. Повторный TrySetResult
            // идемпотентен и не меняет уже выполненный TaskCompletionSource.
            if (operation.isDone)
                callback(operation);

            return completionSource.Task;
        }
    }
}
