/*
 * Names the map centrals as values, with None set to -1.
 */
namespace Drametor.Jp.Desktop;

public enum MapCentral
{
    JoaoPessoa,
    JaraguaDoSul,
    Sertaozinho,
    Gravatai,
    Aracaju,
    Igarape,
    LagoaVermelha,
    Medianeira,
    PilarDoSul,
    Zalrivex,
    Municipio1072,
    None = -1
}
