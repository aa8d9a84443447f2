/*
 * Checks one edited device against the rest of Devices and returns an error text, or null when
 * nothing is wrong. For an EU device, Validate first rejects an _euIndex already held by another
 * EU device, and only if that passes does it check every sensor's _selectedChannel against the set
 * of EU indexes. For a sensor, it checks that a non-zero channel matches some EU device's index.
 * Any error found is passed to Messagebox.Show before being returned, and an object of neither
 * type yields null.
 */
using Eco.Models;
using Eco.Resources.Controls;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Eco.ViewModels
{
    internal class Eco5ConfigurationVM : BindableBase
    {
        public bool SingleSideConfiguration { get; set; }
        public ObservableCollection<Eco5DeviceBaseVM> Devices { get; set; }
        public string Validate(object obj)
        {   
            string error = null;
            if (obj is Eco5EuDeviceVM)
            {
                Eco5EuDeviceVM eu = (Eco5EuDeviceVM)obj;
                if (eu._euIndex.HasValue)
                {
                    // Only another EU device with the same non-null index counts as a duplicate;
                    // the device being checked is skipped by reference.
                    var duplicate = Devices.FirstOrDefault(a =>
                    {
                        var device = a as Eco5EuDeviceVM;
                        return device != null && device != eu && device._euIndex.HasValue && device._euIndex.Value == eu._euIndex.Value;
                    });
                    if (duplicate != null)
                        error = $"Индекс {((Eco5EuDeviceVM)duplicate).EuSelected} уже занят";
                }

                if (error == null)
                {
                    var euIndexes = Devices.Where(a =>
                       {
                           var device = a as Eco5EuDeviceVM;
                           return device != null && device._euIndex.HasValue;
                       }).Select(a => a as Eco5EuDeviceVM).Select(a => a._euIndex.Value).ToArray();
                    // Channel 0 counts as valid without any EU device: with EU indexes 1 and 3 the
                    // allowed set is {1, 3, 0}, so a sensor on channel 2 is reported.
                    euIndexes = euIndexes.Concat(new int[] { 0 }).ToArray();
                    var sensorsEu = Devices.Where(a => (a as Eco5SensorDeviceVM) != null && !euIndexes.Contains((a as Eco5SensorDeviceVM)._selectedChannel))
                        .Select(a => a as Eco5SensorDeviceVM).ToList();
                     
                    if (sensorsEu.Any())
                    {
                          error = $"Для датчиков {String.Join(",", sensorsEu.Select(a => a.UID))} не задан МР";
                          sensorsEu.ForEach(s => s.ChannelError = "Для датчика не указан МР");
                    }
                    else
                        Devices.Where(a => a is Eco5SensorDeviceVM).Select(a => a as Eco5SensorDeviceVM).ToList().ForEach(a => a.ChannelError = null);
                }
            }
            if (obj is Eco5SensorDeviceVM)
            {
                 
                Eco5SensorDeviceVM sn = obj as Eco5SensorDeviceVM;
                // A sensor with no side chosen is not checked, and no message is shown.
                if (!sn._selectedSide.HasValue)
                    return null;

                if (sn._selectedChannel != 0 && !Devices.Where(a => (a as Eco5EuDeviceVM) != null && (a as Eco5EuDeviceVM)._euIndex.HasValue && (a as Eco5EuDeviceVM)._euIndex.Value == sn._selectedChannel).Any())
                    error = "К выбранному каналу не назначен модуль расширения";
            }
             
            if (error != null)
                Messagebox.Show("Конфигурация", error, MessageBoxButton.OK, Messagebox.MessageType.Error);
            
            return error;
        }
    }
}
