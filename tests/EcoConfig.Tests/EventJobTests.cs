using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Eco.Models;
using Eco.ViewModels;
using EcoConfig.Stubs;
using Xunit;
using static Eco.Models.Pump.LorrerenAsync;

namespace EcoConfig.Tests
{
    public class EventJobTests
    {
        [Fact]
        public async Task ReadEventsShowsEachEventOfTheLog()
        {
            using var c = Controller.TwoHoses();
            var at = new DateTime(2026, 2, 3, 4, 5, 6);
            // The five entries cover a parameter change, a ratio change on channel 2, a clock
            // change, an error on channel 1 and an overflow on channel 1, one minute apart.
            c.Events.Add(new StandInEvent { Type = LorrerenEventTypes.ET_CHANGED_PARAMETER_VALUE, Date = at, ParameterNumber = 150, Previous = 1000, Altered = 1200 });
            c.Events.Add(new StandInEvent { Type = LorrerenEventTypes.ET_CHANGED_ADJUSTMENT_RATIO, Date = at.AddMinutes(1), Channel = 2, Previous = 10000, Altered = 10125 });
            c.Events.Add(new StandInEvent { Type = LorrerenEventTypes.ET_CHANGED_DATETIME, Date = at.AddMinutes(2), PreviousDate = at, AlteredDate = at.AddHours(1) });
            c.Events.Add(new StandInEvent { Type = LorrerenEventTypes.ET_OCCURRED_ERROR, Date = at.AddMinutes(3), Channel = 1, ErrorCode = 5 });
            c.Events.Add(new StandInEvent { Type = LorrerenEventTypes.ET_OVERFLOW, Date = at.AddMinutes(4), Channel = 1, Volume = 1234 });
            var list = new ObservableCollection<EventBaseVM>();
            int progress = 0;

            // The callback keeps only the last progress value it was given, which is the one
            // checked below.
            var result = await new EcoControllerModel().ReadAllEvents(c.PortName, Controller.Baud, 1, list, p => progress = p);

            Assert.True(result.Result, result.Description);
            // Entries are numbered from 1 in the order the log holds them.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, list.Select(e => e.Number));
            Assert.Equal(80, progress);
            Assert.All(list, e => Assert.IsType<EventVM>(e));
            // Dates are formatted as year-month-day with a 24-hour time, and an event with no
            // channel shows an empty hose.
            Assert.Equal(("2026-02-03 04:05:06", "Изменение параметра", ""), (list[0].Date, list[0].EventType, list[0].Hose));
            Assert.Equal("Номер параметра: 150\r\n Пред. значение: 1000\r\n Новое значение: 1200", list[0].Description);
            Assert.Equal(("Изменение поправочного коэффициента", "2", "Пред. значение: 10000\r\n Новое значение: 10125"), (list[1].EventType, list[1].Hose, list[1].Description));
            Assert.Equal(("Коррекция времени", "Пред. время: 2026-02-03 04:05:06\r\n Новое время: 2026-02-03 05:05:06"), (list[2].EventType, list[2].Description));
            Assert.Equal(("Ошибка", "1", "E-05"), (list[3].EventType, list[3].Hose, list[3].Description));
            // The overflow volume of 1234 is shown as 12.34 litres, in hundredths.
            Assert.Equal(("Переполнение счетчика", "Объём: 12.34 л"), (list[4].EventType, list[4].Description));
            Assert.Equal(at.AddMinutes(4), list[4].DateTime);
        }

        [Fact]
        public async Task ReadEventsOfAnEmptyLogSaysSo()
        {
            using var c = Controller.TwoHoses();
            var list = new ObservableCollection<EventBaseVM>();

            var result = await new EcoControllerModel().ReadAllEvents(c.PortName, Controller.Baud, 1, list);

            Assert.Equal((false, "Журнал событий пуст"), result);
            Assert.Empty(list);

            // The log now holds one event but reports a count of zero. This gives the "no events"
            // message rather than the "log is empty" message above, and adds nothing to the list.
            c.Events.Add(new StandInEvent { Type = LorrerenEventTypes.ET_OVERFLOW, Date = new DateTime(2026, 2, 3), Channel = 1, Volume = 1234 });
            c.EventCount = 0;
            result = await new EcoControllerModel().ReadAllEvents(c.PortName, Controller.Baud, 1, list);

            Assert.Equal((false, "События отсутствуют"), result);
            Assert.Empty(list);
        }

        [Fact]
        public async Task ReadEventsFromAControllerThatDoesNotAnswerGivesTheError()
        {
            using var c = Controller.TwoHoses();

            var result = await new EcoControllerModel().ReadAllEvents(c.PortName, Controller.Baud, 9, new ObservableCollection<EventBaseVM>());

            Assert.False(result.Result);
            Assert.StartsWith("Нет ответа от запрашиваемого устройства. Адрес: 9.", result.Description);
            // For the unanswered address, the event count from `PumpService` is null rather than
            // zero.
            Assert.Null(await new PumpService(c.PortName, Controller.Baud).GetEventsCount(9));
        }
    }
}
