/*
 * Receives a request to start the staff roll named by an id.
 */
namespace NovelGame.FlowSystem
{
    /// <summary>
    /// スタッフロール開始要求の受け口
    /// </summary>
    public interface IStaffRollRequestSink
    {
        void StartStaffRoll(string staffRollId);
    }
}
