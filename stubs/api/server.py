#!/usr/bin/env python3
# Faz as vezes do servidor da plataforma (a API que recebe os dados das impressoras, envia
# atualizações de configuração e serve o catálogo de modelos e as atualizações), em 127.0.0.1:8080
# e 127.0.0.1:80 (api.teste.br dentro do namespace obnevia; a ApiUrl usa a porta 80 porque
# RegistryConfig.ExtractSlugFromUrl só reconhece ".br/SLUG/receberInfos", sem porta). Pasta da execução: $OBNEVIA_RUN/api (padrão
# /run/obnevia/api):
#   posts.log      cada POST recebido, uma linha: "POST <caminho> <corpo>"
#   atualizacoes/  GET .../verificar_pc responde o arquivo mais antigo daqui (e o apaga),
#                  ou {"novas_configuracoes":"nao"}
# Outros GETs servem o arquivo de mesmo nome desta pasta da execução (update-info.json, o
# instalador) ou, se não houver, de stubs/api (modelos.json).
import os, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse

PASTA = os.path.join(os.environ.get("OBNEVIA_RUN", "/run/obnevia"), "api")
FILAS = os.path.join(PASTA, "atualizacoes")
STUBS = os.path.dirname(os.path.abspath(__file__))


class Api(BaseHTTPRequestHandler):
    def responder(self, codigo, corpo, tipo="application/json"):
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def do_POST(self):
        corpo = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        with open(os.path.join(PASTA, "posts.log"), "a", encoding="utf-8") as f:
            f.write("POST %s %s\n" % (self.path, corpo.replace("\n", " ")))
        self.responder(200, b'{"status":"ok"}')

    def do_GET(self):
        caminho = urlparse(self.path).path
        if caminho.endswith("/verificar_pc"):
            arquivos = sorted((os.path.getmtime(os.path.join(FILAS, n)), n) for n in os.listdir(FILAS))
            if not arquivos:
                return self.responder(200, b'{"novas_configuracoes":"nao"}')
            arquivo = os.path.join(FILAS, arquivos[0][1])
            with open(arquivo, "rb") as f:
                corpo = f.read()
            os.remove(arquivo)
            return self.responder(200, corpo)
        nome = os.path.basename(caminho)
        for pasta in (PASTA, STUBS):
            arquivo = os.path.join(pasta, nome)
            if nome and os.path.isfile(arquivo):
                with open(arquivo, "rb") as f:
                    tipo = "application/json" if nome.endswith(".json") else "application/octet-stream"
                    return self.responder(200, f.read(), tipo)
        self.responder(404, b'{"erro":"nao encontrado"}')


if __name__ == "__main__":
    os.makedirs(FILAS, exist_ok=True)
    threading.Thread(target=ThreadingHTTPServer(("127.0.0.1", 80), Api).serve_forever, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", 8080), Api).serve_forever()
