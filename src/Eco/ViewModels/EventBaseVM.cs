/*
 * Abstract base for event rows, in which every read-only property forwards to a matching abstract
 * Get method. Subclasses supply all values, nothing is cached, and each property read calls the
 * method again.
 */
using Eco.Models;
using System;
using System.Windows.Media;

namespace Eco.ViewModels
{
    public abstract class EventBaseVM
    {
        public int Number { get => GetNumber(); } 
        public string EventType { get => GetTypeDescr(); }

        public abstract int GetNumber();
        public string Date { get => GetDate(); }
        public string Hose { get => GetHose(); }

        public string Description { get => GetDescription(); }

        public SolidColorBrush Background { get => GetBackground(); }

        public DateTime DateTime { get => GetDateTime(); }

        public abstract string GetTypeDescr();
        public abstract string GetDate();
        public abstract string GetHose();
        public abstract string GetDescription();
        public abstract SolidColorBrush GetBackground();
        public abstract DateTime GetDateTime();
    }
}
