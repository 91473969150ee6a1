namespace ElbeDex;

public sealed partial class SeatHardwareFileStore
{
    /// <summary>
    /// Writes the whole document when something changed. An unreadable file found at start-up is
    /// first moved aside; a failed write keeps the store dirty so the next flush tries again.
    /// </summary>
    private void Flush()
    {
        lock (_flushGate)
        {
            string json;
            lock (_gate)
            {
                Prune(DateTime.UtcNow);
                if (!_dirty) return;
                json = JsonSerializer.Serialize(new Document(1, _nextId, _seats.Values.ToList(), _changes.ToList()), Json);
                _dirty = false;
            }
            try
            {
                if (_preserveUnreadableFile) PreserveUnreadableFile();
                SettingsFileStore.WriteAllText(_path, json);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                lock (_gate)
                {
                    _dirty = true;
                    _healthy = false;
                }
            }
        }
    }
}
