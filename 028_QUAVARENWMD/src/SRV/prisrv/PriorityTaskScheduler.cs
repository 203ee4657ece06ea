/*
 * Starts the processing loop on demand from AddTaskAsync, and the loop stops itself once the queue
 * is empty and no task is running. A later add starts it again. Callers keep the returned id and
 * can either wait on the task's CompletionSource or poll its status. When a task finishes it is
 * removed from _taskMap and its final status moves to _finishedStatus. TaskStarted fires for each
 * task, and TaskCompleted fires only for tasks that succeed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QUAVAREN.WMD.SRV.prisrv
{
    /// <summary>
    /// Runs queued tasks strictly one at a time in FIFO order on a single background loop;
    /// _queueLock guards the queue and the id maps.
    /// </summary>
    public class PriorityTaskScheduler:IDisposable
    {
        private readonly Queue<PriorityTask> _taskQueue;
        private readonly Dictionary<string, PriorityTask> _taskMap;
        /// <summary>
        /// Final status per finished task id. This code only adds entries here.
        /// </summary>
        private readonly Dictionary<string, TaskStatus> _finishedStatus;
        private readonly SemaphoreSlim _queueLock;
        private Task _processingTask;
        /// <summary>
        /// Set by StartScheduler, and cleared when the loop finds nothing left to run or when
        /// StopAsync is called.
        /// </summary>
        private bool _isRunning;
        private PriorityTask _currentTask;

        // 公共属性
        public bool IsRunning => _isRunning;
        public PriorityTask CurrentTask => _currentTask;
        public int PendingTaskCount => _taskQueue.Count;

        // 任务事件
        public event EventHandler<PriorityTask> TaskStarted;
        public event EventHandler<PriorityTask> TaskCompleted;

        public PriorityTaskScheduler()
        {
            _taskQueue = new Queue<PriorityTask>();
            _taskMap = new Dictionary<string, PriorityTask>();
            _finishedStatus = new Dictionary<string, TaskStatus>();
            _queueLock = new SemaphoreSlim(1, 1);
        }

        // 添加异步任务
        public async Task<string> AddTaskAsync(PriorityTask task)
        {
            if (task == null)
            {
                return null;
            }
            var taskId = task.Id;

            //获取锁以保证队列访问的线程安全
            await _queueLock.WaitAsync();
            try
            {
                _taskQueue.Enqueue(task);
                _taskMap[taskId] = task;
            }
            finally
            {
                _queueLock.Release();
            }

            // 如果调度程序未运行，则启动它
            if (!_isRunning)
            {
                StartScheduler();
            }

            return taskId;
        }

        /// <summary>
        /// An unknown id throws ArgumentException, and so does a finished task, because it has
        /// already been removed from _taskMap. With a timeout this waits up to that span and
        /// returns false when it runs out. A faulted task's exception comes out of the wait,
        /// wrapped in AggregateException on the timed path.
        /// </summary>
        public async Task<bool> WaitForTaskCompletionAsync(string taskId, TimeSpan? timeout = null)
        {
            PriorityTask task;
            await _queueLock.WaitAsync();
            try
            {
                if (!_taskMap.TryGetValue(taskId, out task))
                    throw new ArgumentException($"Task with ID {taskId} not found");
            }
            finally
            {
                _queueLock.Release();
            }

            var tcs = task.CompletionSource;
            if (timeout.HasValue)
            {
                var cts = new CancellationTokenSource();
                cts.CancelAfter(timeout.Value);

                try
                {
                    tcs.Task.Wait(cts.Token);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            await tcs.Task;
            return true;
        }
        // 获取任务状态
        public async Task<TaskStatus> GetTaskStatusAsync(string taskId)
        {
            await _queueLock.WaitAsync();
            try
            {
                if (_taskMap.TryGetValue(taskId, out var task))
                {
                    return task.Status;
                }
                return _finishedStatus.TryGetValue(taskId, out var status) ? status : TaskStatus.Pending;
            }
            finally
            {
                _queueLock.Release();
            }
        }

        // 启动调度程序
        private void StartScheduler()
        {
            //避免重复启动
            if (_isRunning)
            {
                return;
            }
            _isRunning=true;
            _processingTask = Task.Run(ProcessTasksAsync);
        }

        // 处理任务队列
        private async Task ProcessTasksAsync()
        {
            while (_isRunning)
            {
                PriorityTask nextTask = null;

                // 获取队列锁并尝试获取下一个任务
                await _queueLock.WaitAsync();
                try
                {
                    if (_taskQueue.Count > 0)
                    {
                        nextTask = _taskQueue.Dequeue();
                    }
                }
                finally
                {
                    _queueLock.Release();
                }

                // 如果有任务则执行
                if (nextTask != null)
                {
                    await ExecuteTaskAsync(nextTask);
                }
                else
                {
                    // 没有任务时短暂休眠，减少CPU使用
                    await Task.Delay(100);
                }

                //检查排队状态
                await _queueLock.WaitAsync();
                try
                {
                    //队列中无任务，任务执行停止
                    if (_taskQueue.Count == 0 && _currentTask == null)
                    {
                        _isRunning = false;
                        break;
                    }
                }
                finally
                {
                    _queueLock.Release();
                }
                nextTask = null;
            }
        }

        // 执行单个任务
        private async Task ExecuteTaskAsync(PriorityTask task)
        {
            // 在调用方线程（此示例中为线程池线程）中执行Action
            _currentTask = task;
            task.Status = TaskStatus.Running;
            try
            {
                TaskStarted?.Invoke(this, task);
            }
            catch (Exception)
            {
                // 事件订阅者的异常不影响任务执行
            }
            try
            {
                // 直接执行Action
                task.TaskAction(task);

                // 任务成功完成
                task.Status = TaskStatus.Completed;
                task.CompletionSource.SetResult(true);
                try
                {
                    TaskCompleted?.Invoke(this, task);
                }
                catch (Exception)
                {
                    // 事件订阅者的异常不影响任务状态
                }
            }
            catch (Exception ex)
            {
                // 任务执行出错
                task.Status = TaskStatus.Faulted;
                task.Error = ex;
                task.CompletionSource.SetException(ex);
            }
            finally
            {
                // 无论成功或失败，都清理当前任务
                _currentTask = null;

                // 从字典中移除已完成的任务
                await _queueLock.WaitAsync();
                try
                {
                    _taskMap.Remove(task.Id);
                    // Once the task leaves _taskMap, GetTaskStatusAsync reads this recorded status
                    // instead.
                    _finishedStatus[task.Id] = task.Status;
                }
                finally
                {
                    _queueLock.Release();
                }
            }
        }

        // 停止任务调度程序
        public async Task StopAsync()
        {
            _isRunning = false;
            if (_processingTask != null)
            {
                await _processingTask;
            }
        }

        // 实现IDisposable接口
        public void Dispose()
        {
            StopAsync();
            _queueLock?.Dispose();
        }
    }
}
