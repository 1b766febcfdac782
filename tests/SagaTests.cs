/*
 * Checks the Saga record without the Engine collection: it is written and read back through
 * ZPackage, a shortened record from an older version is read, and Cond.Available decides when a
 * done quest returns under each repeat rule.
 */
using VikingsVillage;
using Xunit;

public class SagaTests
{
    [Fact]
    public void SagaWrittenAndReadBackKeepsQuestsFlagsAndDailyCounters()
    {
        var s = new Saga { Pid = 42, Name = "Ragnar", Rep = 120, QuestsDone = 3, Day = 700, RepToday = 15, SideToday = 2, ContractDay = 700, ContractTier = 1 };
        s.Flags.Add("newcomer_done");
        s.Tales.Add("tale_ymir");
        s.Pins.Add("saga_1");
        s.Quests["saga_1"] = new QuestState { Id = "saga_1", Status = QuestState.Active, Progress = new[] { 2, 0 }, Completions = 1, LastDay = 699 };
        var contract = new ContractInst { Id = "c1", Target = "Greydwarf", Amount = 5, Coins = 30, Rep = 4 };
        s.Quests["c1"] = new QuestState { Id = "c1", Status = QuestState.Active, Progress = new[] { 1 }, Contract = contract };
        s.Offered.Add(contract);

        var pkg = new ZPackage();
        s.Write(pkg);
        // A new ZPackage over the written bytes is read from the start, as a loaded file would be.
        Saga r = Saga.Read(new ZPackage(pkg.GetArray()));

        Assert.Equal("Ragnar", r.Name);
        Assert.Equal(120, r.Rep);
        Assert.Contains("newcomer_done", r.Flags);
        Assert.Contains("tale_ymir", r.Tales);
        Assert.Equal(new[] { 2, 0 }, r.Get("saga_1").Progress);
        Assert.Equal(699, r.Get("saga_1").LastDay);
        Assert.Equal("Greydwarf", r.Get("c1").Contract.Target);
        Assert.Equal(30, r.Offered[0].Coins);
        Assert.Equal(new[] { 700, 15, 2 }, new[] { r.Day, r.RepToday, r.SideToday });
    }

    [Fact]
    public void SagaOfVersionOneReadsWithoutDailyCounters()
    {
        var s = new Saga { Pid = 7, Name = "Old", Day = 5, RepToday = 9, SideToday = 1 };
        var pkg = new ZPackage();
        s.Write(pkg);
        byte[] data = pkg.GetArray();
        // A version 1 save: the same fields, less the three daily counters at the end.
        byte[] v1 = new byte[data.Length - 12];
        System.Array.Copy(data, v1, v1.Length);
        v1[0] = 1;
        var full = new ZPackage(v1);
        Saga r = Saga.Read(full);
        Assert.Equal("Old", r.Name);
        Assert.Equal(0, r.Day + r.RepToday + r.SideToday);
    }

    [Fact]
    public void RepeatRuleBringsADoneQuestBackAfterItsDays()
    {
        // Builds a saga with q done once, daysAgo days before Saga.Today, and asks Cond.Available
        // with a null third argument and a default CondCtx.
        bool After(string repeat, int daysAgo)
        {
            var q = new QuestDef { Id = "q", Repeat = repeat };
            var s = new Saga();
            s.Quests["q"] = new QuestState { Id = "q", Status = QuestState.Done, Completions = 1, LastDay = Saga.Today - daysAgo };
            return Cond.Available(q, s, null, new CondCtx());
        }
        // At zero days only "always" is available again; "daily" returns after one day, and
        // "weekly" after seven days but not after six.
        Assert.Equal(new[] { false, false, false, true }, new[] { After("no", 0), After("daily", 0), After("weekly", 0), After("always", 0) });
        Assert.True(After("daily", 1));
        Assert.False(After("weekly", 6));
        Assert.True(After("weekly", 7));
    }
}
