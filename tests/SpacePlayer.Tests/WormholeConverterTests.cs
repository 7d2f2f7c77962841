using UnityEditor.Events;
using UnityEngine;
using Wormhole;
using Xunit;

namespace SpacePlayer.Tests
{
    public class WormholeConverterTests : SceneTest
    {
        [Fact]
        public void PlusDrivesLocalScaleOfWiredCube()
        {
            var calc = new GameObject("Calc").AddComponent<WmhCalPlusFloatsToFloat>();
            var disp = new GameObject("Cube").AddComponent<DispFloatToLocalScale>();
            disp.targetAxis = Axis.All;
            calc.augend = 2; calc.addend = 3;
            UnityEventTools.AddFloatPersistentListener(calc.drivingEventByResult, disp.Show, 0f);
            EngineLoop.Step();
            calc.StartTransData();
            EngineLoop.Run(2);
            Assert.Equal(new Vector3(5, 5, 5), disp.transform.localScale);
        }
    }
}
