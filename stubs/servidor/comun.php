<?php
// Sustituto del servidor del conteo (el real es el del sistema de conteos, no parte de este
// proyecto). Lee datos.json, que una persona edita para probar casos; los tokens que entrega
// quedan en tokens.json, fuera de git.
$datos = json_decode(file_get_contents(__DIR__ . '/datos.json'), true);
$archivoTokens = __DIR__ . '/tokens.json';
$tokens = is_file($archivoTokens) ? json_decode(file_get_contents($archivoTokens), true) : [];

function tiendaDe($tienda) {
    global $datos;
    $t = $datos['tiendas'][$tienda] ?? [];
    return ['tipo' => $t['tipo'] ?? 'SIN_CONTEO', 'abrir' => !empty($t['abrir']), 'bloquear_cierre' => !empty($t['bloquear_cierre'])];
}
