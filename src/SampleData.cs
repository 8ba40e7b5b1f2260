/*
 * Holds the default poem and sentence, loaded at startup and by the sample button.
 */
namespace HanCut {
    internal static class SampleData {
        public const string Poem = "　　才饮长沙水，又食武昌鱼。\n万里长江横渡，极目楚天舒。\n不管风吹浪打，胜似闲庭信步，\n今日得宽馀。\n子在川上曰：逝者如斯夫！\n　　风樯动，龟蛇静，起宏图。\n一桥飞架南北，天堑变通途。\n更立西江石壁，截断巫山云雨，\n高峡出平湖。\n神女应无恙，当惊世界殊。";
        public const string Sentence = "今日风浪起，长江水不平。";
    }
}
