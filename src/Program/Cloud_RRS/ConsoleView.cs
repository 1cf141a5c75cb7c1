/*
 * Prints the progress of a synchronization on the console. count_records sets the total and resets
 * the position, and each later set_value or next_record prints "position / total".
 */
using System;
using IMVC_Doctor;

// The progress of a synchronization, printed on the console.
public class ConsoleView : IView_Doctor
{
    private int total;
    private int value;

    public void set_view_name(string name)
    {
        Console.WriteLine(name);
    }

    public void set_label_text(string text)
    {
        Console.WriteLine(text);
    }

    public void set_label_description(string description)
    {
        Console.WriteLine(description);
    }

    /// <summary>
    /// The position is reset here, so each new table or batch counts again from zero.
    /// </summary>
    public void count_records(int count)
    {
        total = count;
        value = 0;
    }

    public void set_value(int value)
    {
        this.value = value;
        Console.WriteLine($"{value} / {total}");
    }

    /// <summary>
    /// After count_records(3), the first call prints "1 / 3", the next "2 / 3". Before any
    /// count_records the total is 0, so it prints "1 / 0".
    /// </summary>
    public void next_record()
    {
        set_value(value + 1);
    }
}
