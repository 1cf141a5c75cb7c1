/*
 * The contract through which a synchronization reports its labels, its record count and each
 * record's progress.
 */
namespace IMVC_Doctor
{
    public interface IView_Doctor
    {
        void set_view_name(string name);
        void set_label_text(string text);
        void set_label_description(string description);
        void count_records(int count);
        void set_value(int value);
        void next_record();
    }
}
