namespace CoreData.Common
{

    using System;
    using System.Threading;
    using log4net;

    /// <summary>
    /// Производит события, которые остаются установленными до тех пор, пока один ожидающий поток не станет активным.
    /// Если поток ожидает AutoResetEvent, который находится в несигнальном состоянии, поток блокируется. 
    /// Когда событие переведено в сигнальное состояние, ожидающаяя поток теряет блокировку,
    /// при этом AutoResetEvent автоматически сбрасывается.
    /// </summary>
    /// <remarks>
    /// <see cref="AutoResetEvent"/>
    /// </remarks>
    public class AutoResetEventWrapper : IAutoResetEvent, IDisposable
    {
        #region Fields

        /// <summary>
        /// Позволяет потокам синхронизировать с помощью сигнализации друг друга посредством начального состояния: 
        /// в сигнальном или без сигнала.
        /// </summary>
        private readonly AutoResetEvent _autoResetEvent;

        /// <summary>
        /// Представляет API-интерфейс, поддерживающий событийную регистрацию.
        /// </summary>
        private readonly ILog _log;

        /// <summary>
        /// Имя. Выдается в лог, также используется при выдаче исключий(exception). 
        /// </summary>
        private readonly string _name;

        #endregion

        #region CTR 

        /// <summary>
        /// Конструктор. 
        /// </summary>
        /// <param name="initialState">
        /// true, чтобы установить в исходное состояние сигнализированное состояние; false, чтобы установить в 
        /// исходное состояние несигнализированное состояние.
        /// </param>
        /// <param name="log">
        /// Представляет API-интерфейс, поддерживающий событийную регистрацию.
        /// </param>
        /// <param name="name">
        /// Имя. Выдается в лог, также используется при выдаче исключий(exception). 
        /// </param>
        public AutoResetEventWrapper(bool initialState, ILog log, string name)
        {
            _autoResetEvent = new AutoResetEvent(initialState);
            // Every method writes to the log without checking it, so a null log is rejected here
            // rather than on first use.
            _log = log ?? throw new ArgumentNullException("log");
            // The name is never null after construction, and a missing name shows in the log as an
            // empty pair of quotes.
            _name = name ?? string.Empty;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Устанавливает состояние события в значение без сигнала, приводящее к блокировке потоков.
        /// </summary>
        /// <returns>
        /// true, если операция выполнена успешно, кроме того, false.
        /// </returns>
        public bool Reset()
        {
            // Reset and Set log their calls at Info and their results only at Debug. At Info level
            // the log shows that a call happened but not what it returned.
            _log.Info(string.Concat(nameof(IAutoResetEvent), "::", nameof(Reset), "(\"", _name, "\")"));
            // After Dispose, the event throws ObjectDisposedException here, but the Info entry
            // line has already been written.
            var result = _autoResetEvent.Reset();
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(Reset)}(\"{_name}\") returns {result}");

            return result;
        }

        /// <summary>
        /// Задает состояние события как сигнальное, что позволяет одному или нескольким ожидающим потокам 
        /// продолжать выполнение.
        /// </summary>
        /// <returns>
        /// true, если операция выполнена успешно, кроме того, false.
        /// </returns>
        public bool Set()
        {
            _log.Info(string.Concat(nameof(IAutoResetEvent), "::", nameof(Set), "(\"", _name, "\")"));
            // Set releases exactly one waiting thread, and the event then resets itself. If no
            // thread is waiting, the event stays signalled until the next wait consumes it.
            // Several Sets before any wait therefore release only one thread.
            var result = _autoResetEvent.Set();
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(Set)}(\"{_name}\") returns {result}");

            return result;
        }

        /// <summary>
        /// Блокирует текущий поток, пока текущий экземпляр не получит сигнал.
        /// </summary>
        /// <param name="millisecondsTimeout">
        /// Количество миллисекунд, которые необходимо подождать,
        /// или <see cref="Timeout.Infinite"/> (-1) для бесконечного ожидания.
        /// </param>
        /// <param name="exitContext">
        /// true, чтобы выйти из домена синхронизации для контекста перед ожиданием, 
        /// в противном случае — false.
        /// </param>
        /// <returns>
        /// true, если текущий экземпляр получил сигнал.
        /// false, если текущий экземпляр не получил сигнал в течение времени ожидания millisecondsTimeout.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Параметр millisecondsTimeout является отрицательным, кроме того, он отличается от Infinite 
        /// (бесконечного ожидания).
        /// </exception>
        /// <exception cref="AbandonedMutexException">
        /// Контекст синхронизации имеет значение false, current instance является мьютексом, 
        /// и прежде чем текущий поток вернается, поток владеющий мьютексом завершается без освобождения мьютекса.
        /// </exception>
        public bool WaitOne(int millisecondsTimeout, bool exitContext)
        {
            // Every wait is logged at Debug both on entry and on return. An entry line with no
            // matching "returns" line means the thread is still blocked or the wait threw. The gap
            // between the two lines gives how long the thread waited.
            _log.Debug(string.Concat(nameof(IAutoResetEvent), "::", nameof(WaitOne), "(\"", _name, "\", ",
                millisecondsTimeout, ", ", exitContext, ")"));
            // A true result consumes the signal, so only one of several waiting threads gets it.
            // False means the timeout elapsed. A timeout of 0 tests the state without blocking.
            var result = _autoResetEvent.WaitOne(millisecondsTimeout, exitContext);
            _log.Debug(string.Concat(nameof(IAutoResetEvent), "::", nameof(WaitOne), "(\"", _name, "\", ",
                millisecondsTimeout, ", ", exitContext, ") returns ", result));

            return result;
        }

        /// <summary>
        /// Блокировка текущего потока до получения сигнала текущим экземпляром с помощью значения <see cref="TimeSpan"/>,
        /// измеряющего интервал времени, для измерения времени ожидания.
        /// </summary>
        /// <param name="timeout">
        /// Представляет временной интервал, который прошел с момента вызова Now, 
        /// или у значения TimeSpan, представляющего -1 миллисекунду, к бесконечному ожиданию.
        /// timeout - интервал времени, который прошел с момента текущего времени,
        /// или отрицательная не Isinfinite, взвешенный в миллисекундах. Не должно быть больше, чем Integer.MaxValue.
        /// </param>
        /// <returns>
        /// true, если текущий экземпляр получил сигнал.
        /// false, если текущий экземпляр не получил сигнал в течение времени ожидания <see cref="TimeSpan"/>, 
        /// представляющего количество мс.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Время ожидания является отрицательным и его значение не равно Infinite (-1).
        /// Или время ожидания больше чем MaxValue (2147483647).
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// The current instance has already been disposed.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The <paramref name="timeout"/> is negative and is not equal to Infinite.
        /// Or timeout is greater than MaxValue.
        /// </exception>
        /// <exception cref="AbandonedMutexException">
        /// The context is exited without waiting on the current instance, the current instance is a mutex, 
        /// and the thread that owns the mutex terminates without releasing the mutex.
        /// </exception>
        public bool WaitOne(TimeSpan timeout)
        {
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\", {timeout})");
            // The TimeSpan is turned into whole milliseconds, so TimeSpan.FromSeconds(2) waits
            // 2000 ms and is logged as 00:00:02. A value of -1 ms waits forever. Any other
            // negative value, or one above int.MaxValue ms (about 24.8 days), throws
            // ArgumentOutOfRangeException after the entry line has already been written.
            var result = _autoResetEvent.WaitOne(timeout);
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\", {timeout}) returns {result}");

            return result;
        }

        /// <summary>
        /// Блокировка текущего потока до получения сигнала текущим экземпляром,
        /// с помощью 32-разрядного целого числа со знаком для измерения времени ожидания в миллисекундах.
        /// </summary>
        /// <param name="millisecondsTimeout">
        /// Количество мс, которые необходимо дождаться, или Timeout.Infinite бесконечного ожидания.
        /// </param>
        /// <returns>
        /// true, если текущий экземпляр получил сигнал.
        /// false, если текущий экземпляр не получил сигнал в течение времени ожидания millisecondsTimeout. 
        /// </returns>
        /// <exception cref="ArgumentException">
        /// millisecondsTimeout является отрицательным, и он отличается от Infinite.
        /// </exception>
        /// <exception cref="AbandonedMutexException">
        /// Контекст завершается без ожидания текущего экземпляра, current instance является мьютексом, и
        /// поток, который содержит мьютекс завершается без освобождения мьютекса.
        /// </exception>
        public bool WaitOne(int millisecondsTimeout)
        {
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\", {millisecondsTimeout})");
            var result = _autoResetEvent.WaitOne(millisecondsTimeout);
            // The timeout is logged as the raw millisecond count. With -1 (Timeout.Infinite) the
            // "returns" line appears only once the event is signalled.
            _log.Debug(
                $"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\", {millisecondsTimeout}) returns {result}");

            return result;
        }

        /// <summary>
        /// Блокировка текущего потока до получения сигнала текущим экземпляром,
        /// с помощью 32-разрядного целого числа со знаком для измерения времени ожидания в миллисекундах.
        /// </summary>
        /// <param name="timeout">
        /// Представляет временной интервал, который прошел с момента вызова Now, или у значения TimeSpan, 
        /// представляющего -1 миллисекунду, к бесконечному ожиданию.
        /// timeout - интервал времени, который прошел с момента текущего времени,
        /// или отрицательная не Isinfinite, взвешенный в миллисекундах. Не должно быть больше, чем Integer.MaxValue.
        /// </param>
        /// <param name="exitContext">
        /// true, чтобы выйти из домена синхронизации для контекста перед ожиданием, 
        /// в противном случае—false.</param>
        /// <returns>
        /// true, если текущий экземпляр получил сигнал.
        /// false, если текущий экземпляр не получил сигнал в течение времени ожидания timeout.
        /// </returns>
        /// <exception cref="ObjectDisposedException">
        /// The current instance has already been disposed.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// timeout is negative and is not equal to Infinite.
        /// Or timeout  is greater than MaxValue.
        /// </exception>
        /// <exception cref="AbandonedMutexException">
        /// The context is exited without waiting on the current instance, 
        /// the current instance is a mutex, and the thread that owns the mutex terminates without releasing the mutex.
        /// </exception>
        public bool WaitOne(TimeSpan timeout, bool exitContext)
        {
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\", {timeout}, {exitContext})");
            // The exitContext value is logged along with the timeout, so both overloads can be
            // told apart in the log.
            var result = _autoResetEvent.WaitOne(timeout, exitContext);
            _log.Debug(
                $"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\", {timeout}, {exitContext}) returns {result}");

            return result;
        }

        /// <summary>
        /// Блокировка текущего потока до получения сигнала текущим экземпляром.
        /// </summary>
        /// <returns>
        /// true, если текущий экземпляр получил сигнал.
        /// </returns>
        /// <exception cref="AbandonedMutexException">
        /// The wait completed because a thread exited without releasing a mutex.
        /// This exception is not thrown on Windows 98 or Windows Millennium Edition.
        /// </exception>
        public bool WaitOne()
        {
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\")");
            // This wait has no timeout. It only ever returns true, so its "returns" line never
            // appears if the event is never set.
            var result = _autoResetEvent.WaitOne();
            _log.Debug($"{nameof(IAutoResetEvent)}::{nameof(WaitOne)}(\"{_name}\") returns {result}");

            return result;
        }

        #region IDisposabl

        /// <summary>
        /// Indicates whether the instance was disposed of.
        /// </summary>
        private bool _disposedValue;

        /// <summary>
        /// Provides a way of forcibly disposing of the instance.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether the instance should be disposed. 
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose does nothing, so the event is closed at most once.
            if (_disposedValue)
                return;

            // The event is released only when disposing is true. When disposing is false, the
            // event is left to its own finalization.
            if (disposing && _autoResetEvent != null)
            {
                // Close and Dispose both release the same handle, and the second call has no
                // further effect.
                _autoResetEvent.Close();
                _autoResetEvent.Dispose();
            }

            // The flag is set even when disposing is false. After that, a later Dispose(true)
            // returns at once and does not close the event.
            _disposedValue = true;
        }

        /// <summary>
        /// Disposes an instance of the class when overridden in a derived class.
        /// </summary>
        /// <see cref="IDisposable"/>
        public void Dispose()
        {
            // не меняйте код данного метода
            Dispose(true);
            // чтобы избежать вызова деструктора, когда объект разрушается
            // (избегаем повторной обработки) 
            GC.SuppressFinalize(this);
        }

        #endregion

        #endregion
    }
}
