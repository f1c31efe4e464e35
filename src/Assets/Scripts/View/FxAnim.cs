/*
 * Animates a UI Image's alpha, colour, scale and position every frame to imitate particle effects,
 * with the behaviour chosen by a Mode. Init must be called first. It stores the parameters, keeps
 * the image's current colour as the base for alpha changes, picks a random seed, records the start
 * time and runs one step at once. After that, Update calls Step every frame. Twinkle, Rise and
 * Fall share a cycle counter, so each new period moves the image to a fresh random spot inside
 * area.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LeastCount.View
{
    // 粒子特效：用 UI 图片 + 程序化动画模拟粒子。
    // 模式：
    //   Breathe  – 在区间内呼吸闪烁（光效）
    //   Flicker  – 柏林噪声乱闪
    //   Hue      – 颜色循环
    //   Twinkle  – 随机位置一闪一闪闪烁（星电火花，周期循环换位置）
    //   Rise     – 从下往上（火苗/云雾），循环
    //   Fall     – 从上往下（魔法粒子），循环
    //   Fade     – 播放一次后淡出并销毁（一次性爆发）
    public sealed class FxAnim : MonoBehaviour
    {
        public enum Mode { Breathe, Flicker, Hue, Twinkle, Rise, Fall, Fade }

        Image img;
        Mode mode;
        /// <summary>
        /// lo and hi bound alpha. speed means a rate for Breathe, Flicker and Hue, a period in
        /// seconds for Twinkle, Rise and Fall, and a duration for Fade.
        /// </summary>
        float lo, hi, speed, phase, seed;
        float born;
        Vector2 area;          // Twinkle/Rise/Fall 的活动范围（矩形，局部坐标）
        Color baseColor;
        Vector2 spot;

        public void Init(Image image, Mode m, float min, float max, float spd,
                         float ph, Vector2 box)
        {
            img = image; mode = m; lo = min; hi = max; speed = spd; phase = ph;
            area = box;
            baseColor = img.color;
            seed = Random.value * 100f;
            born = Time.time;

            Step(); // 出生即定位，避免首帧闪回原点
        }

        void Update() { Step(); }

        void Step()
        {
            if (img == null) return;
            float t = Time.time;
            switch (mode)
            {
                case Mode.Breathe:
                {
                    // s swings between 0 and 1 with a period of 3/speed seconds, so speed 1.5
                    // gives a 2 s breath. seed offsets the phase so copies pulse out of step.
                    float s = 0.5f + 0.5f * Mathf.Sin((t + seed) * speed * Mathf.PI * 2f / 3f);
                    SetAlpha(Mathf.Lerp(lo, hi, s));
                    break;
                }
                case Mode.Fade:
                {
                    // u runs from 0 to 1 over speed seconds, floored at 0.05 s. With speed 0.5,
                    // 0.25 s after birth u is 0.5, giving alpha hi/2 and scale 1.125.
                    float u = (t - born) / Mathf.Max(0.05f, speed);
                    SetAlpha(hi * Mathf.Clamp01(1f - u));
                    img.rectTransform.localScale = Vector3.one * (1f + 0.25f * u);
                    if (u >= 1f) Destroy(img.gameObject);
                    break;
                }
                case Mode.Flicker:
                {
                    float n = Mathf.PerlinNoise(seed, t * speed * 0.3f);
                    SetAlpha(Mathf.Lerp(lo, hi, n));
                    break;
                }
                case Mode.Hue:
                {
                    // The hue wraps every 1/speed seconds at fixed saturation, with alpha pinned
                    // to hi.
                    Color c = Color.HSVToRGB(Mathf.Repeat(t * speed + seed, 1f), 0.55f, 1f);
                    c.a = hi;
                    img.color = c;
                    break;
                }
                case Mode.Twinkle:
                case Mode.Rise:
                case Mode.Fall:
                {
                    // 统一周期循环：每个周期归零重播一遍
                    float x = t / speed + phase + seed;
                    // x counts elapsed periods, so ci is the period index and pct is the progress
                    // within it.
                    int ci = Mathf.FloorToInt(x);
                    float pct = x - ci; // 0→1
                    // cycle starts at -1, so the first pass normally picks a spot.
                    if (ci != cycle)
                    {
                        cycle = ci;
                        // 每个新周期换一个随机位置（局部坐标）
                        spot = new Vector2((Random.value - 0.5f) * area.x,
                                           (Random.value - 0.5f) * area.y);
                    }
                    var rt = img.rectTransform;
                    if (mode == Mode.Twinkle)
                    {
                        // The factor 2.2 makes the flash peak at pct 0.227 and end at about 0.45.
                        // For the rest of the period the scale stays 0, which keeps the image
                        // hidden.
                        float a = Mathf.Sin(Mathf.Clamp01(pct * 2.2f) * Mathf.PI);
                        rt.anchoredPosition = spot;
                        rt.localScale = Vector3.one * a; // 一闪而逝
                        SetAlpha(a * hi);
                    }
                    else if (mode == Mode.Fall)
                    {
                        // 从顶部往下落（Scale 0.7→1.1）
                        float yTop = 72f;
                        // Squaring pct makes the drop accelerate from y 72, falling area.y units
                        // per period.
                        rt.anchoredPosition = new Vector2(spot.x,
                            yTop - pct * pct * area.y);
                        rt.localScale = Vector3.one * (0.7f + 0.4f * pct);
                        SetAlpha(hi * Mathf.Sin(pct * Mathf.PI));
                    }
                    else // Rise：火苗从下烧到上（Scale 0.6→1.2）
                    {
                        float yBot = -72f;
                        rt.anchoredPosition = new Vector2(
                            spot.x + Mathf.Sin((pct + seed) * 6f) * 4f,
                            yBot + pct * area.y);
                        rt.localScale = Vector3.one * (0.6f + 0.6f * pct);
                        SetAlpha(hi * Mathf.Sin(pct * Mathf.PI));
                    }
                    break;
                }
            }
        }

        int cycle = -1;

        void SetAlpha(float a)
        {
            // Only alpha changes; the RGB captured in Init is kept.
            Color c = baseColor; c.a = a; img.color = c;
        }
    }
}
