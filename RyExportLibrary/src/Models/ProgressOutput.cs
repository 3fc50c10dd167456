/*
 * Accumulates log lines in memory and raises PropertyChanged for LogText after each addition. Once
 * a log file path is set, it also appends each addition to that file as UTF-8. A failed file write
 * adds a warning line to LogText instead of throwing, and the next notification covers that
 * warning too.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace RyExportLibrary.Models;

public class ProgressOutput : INotifyPropertyChanged
{
    public string LogText { get; private set; }
    private string _logFilePath = null;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ProgressOutput()
    {
        LogText = "";
    }

    public void Add(string line)
    {
        // Lines always end with "\n" whatever the platform's newline is.
        AddString(line + "\n");
    }

    public void AddBlankLine()
    {
        Add(string.Empty);
    }

    /// <summary>
    /// Text added before this call stays only in memory; the file receives only later additions.
    /// </summary>
    public void SetLogFilePath(string logFilePath)
    {
        _logFilePath = logFilePath;
    }

    private void AddString(string s)
    {
        // Concatenation copies the whole log on every addition, so the cost grows with the log's
        // length.
        LogText = LogText + s;
        AttemptToAppendToLogFile(s);
        NotifyPropertyChanged(nameof(LogText));
    }

    private void AttemptToAppendToLogFile(string s)
    {
        if (String.IsNullOrEmpty(_logFilePath))
            return;
        try
        {
            File.AppendAllText(_logFilePath, s, Encoding.UTF8);
        }
        catch (Exception e)
        {
            // The warning goes only into LogText and not into the file that just failed.
            LogText = LogText + "⚠ Error while writing to '" + _logFilePath + "': " + e.Message + "\n";
        }
    }
}
