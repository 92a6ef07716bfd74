using System;
using System.Reactive.Subjects;

namespace Brimerel.Xcalibur.Service.Utilities
{
    /// <summary>
    /// Raises events of type <typeparamref name="T"/> to the observers of <see cref="Events"/>.
    /// </summary>
    public interface ISubjectWrapper<T>
    {
        IObservable<T> Events { get; }

        void RaiseEvent(T args);
    }

    public class SubjectWrapper<T> : ISubjectWrapper<T>
    {
        private readonly Subject<T> _subject = new Subject<T>();

        public IObservable<T> Events => _subject;

        public void RaiseEvent(T args)
        {
            _subject.OnNext(args);
        }
    }
}
