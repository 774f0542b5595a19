/*
 * Contract for an AppSettings holder: async load and save, callback-based Update, and a Changed
 * event.
 */
using GarvaRen.Core.Models;

namespace GarvaRen.Core.Services;

public interface ISettingsService
{
    AppSettings Current { get; }
    event EventHandler? Changed;
    Task LoadAsync();
    Task SaveAsync();
    void Update(Action<AppSettings> mutate);
}
