/*
 * Describes Frei0r filter data as a text call of the form \.frei0r("name","params",{0},{1}), with
 * {0} and {1} left as placeholders to fill later. The effect name picks both the filter name and,
 * by reflection, a parameter class with the same name in this namespace, such as Glow. When no
 * such class exists, CreateInstance returns null and the parameter text is empty.
 */
using Zenvitor.Media.AVS;
using Newtonsoft.Json;
using System.Reflection;

namespace Zenvitor.VideoEditor.Model.Track
{
    public class Glow : IFrei0rParam
    {

        public double Blur { get; set; }

        public override string ToString()
        {
            // The parameter text is just the blur value.
            return Blur.ToString();
        }
    }

    public class Frei0rFilterData : IFilterData
    {
        public string Name { get; set; }


        public IFrei0rParam Param { get; set; }


        public override string ToString()
        {


            return $"\\.frei0r(\"{Name}\",\"{Param?.ToString()}\",{{0}},{{1}})";
        }


        public Frei0rFilterData(FiltersEffect effect)
        {
            var typeName = $"Zenvitor.VideoEditor.Model.Track.{effect.ToString()}";
            Name = effect.ToString();

            var executingAssembly = Assembly.GetExecutingAssembly();
            Param = (IFrei0rParam)executingAssembly.CreateInstance(typeName);

        }
    }
}
